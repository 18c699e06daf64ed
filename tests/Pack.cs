// Writes Switch packages in the real formats for the tests: PFS0 NSPs and XCIs of plain-header NCAs
// whose sections are AES-CTR encrypted under a key area key or a title key.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

// A section: its format (0 RomFS, 1 PartitionFS), hash type, hash data and bytes.
record Section(byte Format, byte HashType, byte[] Hash, byte[] Body);

static class Pack
{
    public static readonly byte[] KeyAreaKey = Bytes(16, 10), TitleKek = Bytes(16, 11);

    public static byte[] Bytes(int n, int seed)
    {
        var b = new byte[n];
        new Random(seed).NextBytes(b);
        return b;
    }

    public static long Align(long n) => (n + 0x1FF) & ~0x1FF;

    // A little-endian field of n bytes.
    public static void W(Span<byte> at, long v, int n = 8) => BitConverter.GetBytes(v).AsSpan(0, n).CopyTo(at);

    public static byte[] Ecb(byte[] key, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptEcb(data, PaddingMode.None);
    }

    public static string Keys(string dir)
    {
        string path = Path.Combine(dir, "prod.keys");
        File.WriteAllText(path, $"header_key = {Convert.ToHexString(Bytes(32, 12))}\n\nkey_area_key_application_00 = " +
            $"{Convert.ToHexString(KeyAreaKey)}\ntitlekek_00 = {Convert.ToHexString(TitleKek)}\n");
        return path;
    }

    public static string Nsp(string path, IEnumerable<(string Name, byte[] Data)> entries)
    {
        File.WriteAllBytes(path, Pfs("PFS0", entries));
        return path;
    }

    // "HEAD" at 0x100, the root HFS0 (update and secure partitions) at the offset at 0x130.
    public static string Xci(string path, IEnumerable<(string Name, byte[] Data)> entries)
    {
        var head = new byte[0x200];
        "HEAD"u8.CopyTo(head.AsSpan(0x100));
        W(head.AsSpan(0x130), 0x200);
        File.WriteAllBytes(path, [.. head, .. Pfs("HFS0", [("update", Pfs("HFS0", [])), ("secure", Pfs("HFS0", entries))])]);
        return path;
    }

    public static byte[] Pfs(string magic, IEnumerable<(string Name, byte[] Data)> files)
    {
        var l = files.ToList();
        int size = magic == "PFS0" ? 0x18 : 0x40;
        var h = new byte[0x10 + size * l.Count];
        var names = new MemoryStream();
        long off = 0;
        for (int i = 0; i < l.Count; i++)
        {
            Span<byte> e = h.AsSpan(0x10 + size * i);
            W(e, off);
            W(e[8..], l[i].Data.Length);
            W(e[0x10..], names.Length, 4);
            if (size == 0x40)
            {
                int hashed = Math.Min(l[i].Data.Length, 0x200);
                W(e[0x14..], hashed, 4);
                SHA256.HashData(l[i].Data.AsSpan(0, hashed)).CopyTo(e[0x20..]);
            }
            names.Write(Encoding.UTF8.GetBytes(l[i].Name + "\0"));
            off += l[i].Data.Length;
        }
        names.SetLength(((h.Length + names.Length + 0x1F) & ~0x1F) - h.Length);
        Encoding.ASCII.GetBytes(magic).CopyTo(h, 0);
        W(h.AsSpan(4), l.Count, 4);
        W(h.AsSpan(8), names.Length, 4);
        return [.. h, .. names.ToArray(), .. l.SelectMany(f => f.Data)];
    }

    // The SHA-256 of each block (zero-padded to the block size if pad).
    static byte[] Hashes(byte[] data, int block, bool pad)
    {
        var t = new List<byte>();
        for (int o = 0; o < data.Length; o += block)
        {
            var b = new byte[pad ? block : Math.Min(block, data.Length - o)];
            data.AsSpan(o, Math.Min(block, data.Length - o)).CopyTo(b);
            t.AddRange(SHA256.HashData(b));
        }
        return t.ToArray();
    }

    // A PartitionFS section under hierarchical SHA-256 (blocks of 0x1000); damage: an offset in
    // the data whose byte is flipped after hashing.
    public static Section Sha(byte[] data, int damage = -1)
    {
        byte[] table = Hashes(data, 0x1000, false), hash = new byte[0xF8];
        SHA256.HashData(table).CopyTo(hash, 0);
        W(hash.AsSpan(0x20), 0x1000, 4);
        W(hash.AsSpan(0x24), 2, 4);
        W(hash.AsSpan(0x30), table.Length);
        W(hash.AsSpan(0x38), Align(table.Length));
        W(hash.AsSpan(0x40), data.Length);
        byte[] b = [.. table, .. new byte[Align(table.Length) - table.Length], .. data];
        if (damage >= 0) b[b.Length - data.Length + damage] ^= 0xFF;
        return new(1, 2, hash, b);
    }

    // A RomFS section under IVFC (blocks of 0x200); damage: an offset in the RomFS whose byte is
    // flipped after hashing.
    public static Section Ivfc(byte[] data, int damage = -1)
    {
        var levels = new List<byte[]> { data };
        byte[] master;
        while ((master = Hashes(levels[0], 0x200, true)).Length > 0x20)
        {
            levels.Insert(0, master);
        }
        var hash = new byte[0xF8];
        "IVFC"u8.CopyTo(hash);
        W(hash.AsSpan(4), 0x20000, 4);
        W(hash.AsSpan(8), master.Length, 4);
        W(hash.AsSpan(0xC), levels.Count + 1, 4);
        master.CopyTo(hash, 0xC0);
        var body = new MemoryStream();
        for (int i = 0; i < levels.Count; i++)
        {
            body.Position = Align(body.Length);
            W(hash.AsSpan(0x10 + 0x18 * i), body.Position);
            W(hash.AsSpan(0x18 + 0x18 * i), levels[i].Length);
            W(hash.AsSpan(0x20 + 0x18 * i), 9, 4);
            body.Write(levels[i]);
        }
        byte[] b = body.ToArray();
        if (damage >= 0)
        {
            b[b.Length - data.Length + damage] ^= 0xFF;
        }
        return new(0, 3, hash, b);
    }

    static string Parent(string p) => p[..p.LastIndexOf('/')];

    static string Leaf(string p) => p[(p.LastIndexOf('/') + 1)..];

    // A RomFS: the header, the file data from 0x200 (each file 0x200-aligned), then hash tables of
    // one bucket and the directory and file tables. damageAt: where the damaged file starts.
    public static byte[] RomFs(Dictionary<string, byte[]> files, string damage, out int damageAt)
    {
        var dirs = new List<string> { "" };
        foreach (string f in files.Keys)
        {
            for (int i = f.IndexOf('/', 1); i > 0; i = f.IndexOf('/', i + 1))
            {
                if (!dirs.Contains(f[..i])) dirs.Add(f[..i]);
            }
        }
        var paths = files.Keys.ToList();
        var img = new MemoryStream();
        var w = new BinaryWriter(img);
        var at = new Dictionary<string, long>();
        foreach (string p in paths)
        {
            img.Position = at[p] = Align(Math.Max(img.Length, 0x200));
            img.Write(files[p]);
        }
        damageAt = damage is null ? -1 : (int)at[damage];
        int[] dOff = Offsets(dirs, 0x18), fOff = Offsets(paths, 0x20);
        // The first entry from index i on whose parent is dir, as its table offset.
        int Find(List<string> l, int[] off, int i, string dir) => l.FindIndex(i, e => e != "" && Parent(e) == dir) is int j and >= 0 ? off[j] : -1;
        long dh = img.Position = Align(Math.Max(img.Length, 0x200));
        w.Write(0);
        for (int i = 0; i < dirs.Count; i++)
        {
            string d = dirs[i];
            w.Write(i == 0 ? 0 : dOff[dirs.IndexOf(Parent(d))]);
            w.Write(i == 0 ? -1 : Find(dirs, dOff, i + 1, Parent(d)));
            w.Write(Find(dirs, dOff, 1, d));
            w.Write(Find(paths, fOff, 0, d));
            w.Write(i + 1 < dirs.Count ? dOff[i + 1] : -1);
            Name(w, d);
        }
        long fh = img.Position;
        w.Write(paths.Count > 0 ? 0 : -1);
        for (int i = 0; i < paths.Count; i++)
        {
            string p = paths[i];
            w.Write(dOff[dirs.IndexOf(Parent(p))]);
            w.Write(Find(paths, fOff, i + 1, Parent(p)));
            w.Write(at[p] - 0x200);
            w.Write((long)files[p].Length);
            w.Write(i + 1 < paths.Count ? fOff[i + 1] : -1);
            Name(w, p);
        }
        long end = img.Position;
        img.Position = 0;
        foreach (long v in new[] { 0x50, dh, 4, dh + 4, fh - dh - 4, fh, 4, fh + 4, end - fh - 4, 0x200 })
        {
            w.Write(v);
        }
        return img.ToArray();
    }

    static int[] Offsets(List<string> l, int head)
    {
        var o = new int[l.Count + 1];
        for (int i = 0; i < l.Count; i++)
        {
            o[i + 1] = o[i] + head + ((Encoding.UTF8.GetByteCount(Leaf(l[i])) + 3) & ~3);
        }
        return o;
    }

    static void Name(BinaryWriter w, string path)
    {
        byte[] n = Encoding.UTF8.GetBytes(Leaf(path));
        w.Write(n.Length);
        w.Write(n);
        w.Write(new byte[(4 - n.Length % 4) % 4]);
    }

    // An NCA with a plain header; its sections AES-CTR encrypted under key, which the key area
    // holds (under the key area key) unless a rights ID names a title key.
    public static byte[] Nca(int type, ulong id, byte[] key, byte[] rights, bool sparse, params Section[] sections)
    {
        var h = new byte[0xC00];
        "NCA3"u8.CopyTo(h.AsSpan(0x200));
        h[0x205] = (byte)type;
        W(h.AsSpan(0x210), (long)id);
        (rights ?? new byte[16]).CopyTo(h, 0x230);
        Ecb(KeyAreaKey, rights is null ? key : new byte[16]).CopyTo(h, 0x320);
        var nca = new MemoryStream();
        nca.Write(h);
        for (int i = 0; i < sections.Length; i++)
        {
            if (sections[i] is not Section s) continue;
            long start = nca.Length;
            Span<byte> fs = h.AsSpan(0x400 + 0x200 * i, 0x200);
            fs[0] = 2;
            fs[2] = s.Format;
            fs[3] = s.HashType;
            fs[4] = 3;
            s.Hash.CopyTo(fs[8..]);
            fs[0x140] = (byte)(i + 1);
            fs[0x170] = (byte)(sparse ? 1 : 0);
            var body = new byte[Align(s.Body.Length)];
            s.Body.CopyTo(body, 0);
            // AES-CTR: the counter is the 8 bytes at 0x140 reversed, then the offset / 16, big-endian.
            var ctr = new byte[body.Length];
            for (int b = 0; b < body.Length; b += 16)
            {
                ctr[b + 7] = fs[0x140];
                BinaryPrimitives.WriteInt64BigEndian(ctr.AsSpan(b + 8), (start + b) / 16);
            }
            byte[] stream = Ecb(key, ctr);
            for (int b = 0; b < body.Length; b++) body[b] ^= stream[b];
            nca.Write(body);
            W(h.AsSpan(0x240 + 0x10 * i), start / 0x200, 4);
            W(h.AsSpan(0x244 + 0x10 * i), nca.Length / 0x200, 4);
            SHA256.HashData(fs).CopyTo(h, 0x280 + 0x20 * i);
        }
        W(h.AsSpan(0x208), nca.Length);
        nca.Position = 0;
        nca.Write(h);
        return nca.ToArray();
    }
}

// A title for the test packages: its NCAs, a Meta NCA whose CNMT lists them, and a ticket.
class Game
{
    public ulong Id = 0x0100000000010000, MetaId;
    public byte MetaType = 0x80;
    public uint Version;
    public string Name = "Test Game", Display = "1.2.0";
    public byte[] BuildId = Pack.Bytes(16, 1), Icon = Pack.Bytes(0x300, 2);
    public Dictionary<string, byte[]> RomFs = new()
    {
        ["/a.txt"] = "hello world"u8.ToArray(), ["/dir/c.nro"] = Pack.Bytes(0x100, 3), ["/dir/sub/b.bin"] = Pack.Bytes(0x600, 4),
    };
    public bool Sparse;
    public byte Aoc;               // 5 (PublicData) or 4 (Data): an NCA of that type with the RomFS, not Program and Control
    public byte[] TitleKey;        // the Program and Control NCAs are under it, with a rights ID
    public int Ticket = -1;        // byte 0x281 of the .tik that carries TitleKey (0 common); -1: none
    public string Damage;          // a RomFS file whose block at DamageAt no longer matches its hash
    public int DamageAt;
    public byte[] Npdm = "META"u8.ToArray();
    public bool DamageNpdm;        // main.npdm's last byte no longer matches its hash (past 0x1000 it spares the PFS0 header)

    public byte[] Nacp
    {
        get
        {
            var n = new byte[0x4000];
            Encoding.UTF8.GetBytes(Name).CopyTo(n, 0);
            Encoding.ASCII.GetBytes(Display).CopyTo(n, 0x3060);
            return n;
        }
    }

    public byte[] Nso => [.. "NSO0"u8, .. new byte[0x3C], .. BuildId, .. new byte[0xB0]];

    // The title ID (big-endian), then zeros up to the key generation.
    public byte[] RightsId => [.. BitConverter.GetBytes(Id).Reverse(), .. new byte[8]];

    public string TitleKeysLine => $"{Convert.ToHexString(RightsId)} = {Convert.ToHexString(Pack.Ecb(Pack.TitleKek, TitleKey))}";

    public IEnumerable<(string Name, byte[] Data)> Entries()
    {
        byte[] key = TitleKey ?? Pack.Bytes(16, 5), rights = TitleKey is null ? null : RightsId;
        var ncas = new List<(int Type, byte[] Data)>();
        if (Aoc != 0)
        {
            ncas.Add((Aoc, Pack.Nca(Aoc, Id, key, rights, false, Pack.Ivfc(Pack.RomFs(RomFs, null, out _)))));
        }
        else
        {
            var control = new Dictionary<string, byte[]> { ["/control.nacp"] = Nacp };
            if (Icon is not null) control["/icon_AmericanEnglish.dat"] = Icon;
            byte[] exefs = Pack.Pfs("PFS0", [("main", Nso), ("main.npdm", Npdm)]);
            Section code = Pack.Sha(exefs, DamageNpdm ? exefs.Length - 1 : -1);
            Section data = RomFs is null ? null : Pack.Ivfc(Pack.RomFs(RomFs, Damage, out int at), at < 0 ? at : at + DamageAt);
            ncas.Add((0, Pack.Nca(0, Id, key, rights, Sparse, code, data)));
            ncas.Add((2, Pack.Nca(2, Id, key, rights, false, Pack.Ivfc(Pack.RomFs(control, null, out _)))));
        }
        // The CNMT: header, an extended header of 0x10, content entries (hash, NCA ID, size, type), digest.
        ulong meta = MetaId == 0 ? Id : MetaId;
        var cnmt = new byte[0x30 + 0x38 * ncas.Count + 0x20];
        Pack.W(cnmt, (long)meta);
        Pack.W(cnmt.AsSpan(8), Version, 4);
        cnmt[0xC] = MetaType;
        cnmt[0xE] = 0x10;
        cnmt[0x10] = (byte)ncas.Count;
        for (int i = 0; i < ncas.Count; i++)
        {
            (int type, byte[] nca) = ncas[i];
            int e = 0x30 + 0x38 * i;
            SHA256.HashData(nca).CopyTo(cnmt, e);
            Array.Copy(cnmt, e, cnmt, e + 0x20, 16);
            Pack.W(cnmt.AsSpan(e + 0x30), nca.Length, 6);
            cnmt[e + 0x36] = (byte)(type == 0 ? 1 : type == 2 ? 3 : 2);
            yield return (Convert.ToHexString(cnmt, e, 16).ToLowerInvariant() + ".nca", nca);
        }
        string name = $"{(MetaType == 0x80 ? "Application" : MetaType == 0x81 ? "Patch" : "AddOnContent")}_{meta:x16}.cnmt";
        byte[] m = Pack.Nca(1, meta, Pack.Bytes(16, 6), null, false, Pack.Sha(Pack.Pfs("PFS0", [(name, cnmt)])));
        yield return (Convert.ToHexString(SHA256.HashData(m), 0, 16).ToLowerInvariant() + ".cnmt.nca", m);
        if (Ticket >= 0)
        {
            var tik = new byte[0x2C0];
            Pack.W(tik, 0x10004, 4);
            Encoding.ASCII.GetBytes("Root-CA00000003-XS00000020").CopyTo(tik, 0x140);
            Pack.Ecb(Pack.TitleKek, TitleKey).CopyTo(tik, 0x180);
            tik[0x281] = (byte)Ticket;
            RightsId.CopyTo(tik, 0x2A0);
            yield return (Convert.ToHexString(RightsId).ToLowerInvariant() + ".tik", tik);
        }
    }
}
