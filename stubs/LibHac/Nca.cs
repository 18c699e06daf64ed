// Stands in for LibHac (not served by any registry here): NCA headers (plain or AES-XTS), sections
// (plain or AES-CTR) and their hierarchical SHA-256 and IVFC hash checks. Not built: BKTR
// relocation and AES-CTR-Ex, sparse and compressed layers, NCA0/NCA2 headers, signature checks.
using System.Buffers.Binary;
using System.Security.Cryptography;
using LibHac.Common.Keys;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.FsSystem;
using LibHac.Tools.FsSystem.RomFs;

namespace LibHac.Tools.FsSystem.NcaUtils
{
    public enum NcaContentType { Program, Meta, Control, Manual, Data, PublicData }

    public enum NcaSectionType { Code, Data, Logo }

    // The decrypted 0xC00-byte header.
    public class NcaHeader
    {
        internal readonly byte[] Bytes;

        internal NcaHeader(byte[] bytes) => Bytes = bytes;

        public ulong TitleId => (ulong)Bin.I64(Bytes, 0x210);
        public NcaContentType ContentType => (NcaContentType)Bytes[0x205];

        // Start and end of section i, in bytes.
        internal long Start(int i) => (uint)Bin.I32(Bytes, 0x240 + 0x10 * i) * 0x200L;
        internal long End(int i) => (uint)Bin.I32(Bytes, 0x244 + 0x10 * i) * 0x200L;

        public bool IsSectionEnabled(int index) => Start(index) != 0 || End(index) != 0;

        public NcaFsHeader GetFsHeader(int index) => new(Bytes[(0x400 + 0x200 * index)..(0x600 + 0x200 * index)]);
    }

    // A section's 0x200-byte FS header.
    public class NcaFsHeader
    {
        internal readonly byte[] Bytes;

        internal NcaFsHeader(byte[] bytes) => Bytes = bytes;

        public bool ExistsSparseLayer() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(0x170)) != 0;
    }

    public class Nca
    {
        // What a block that fails its hash check reads as with ErrorOnInvalid.
        static readonly Result HashMismatch = new(2, 4602);
        readonly KeySet _keys;
        readonly IStorage _storage;

        public NcaHeader Header { get; }

        public Nca(KeySet keySet, IStorage storage)
        {
            _keys = keySet;
            _storage = storage;
            var h = new byte[0xC00];
            storage.Read(0, h).ThrowIfFailure();
            if (!(h[0x200] == 'N' && h[0x201] == 'C' && h[0x202] == 'A' && char.IsAsciiDigit((char)h[0x203])))
            {
                h = Xts(keySet.Key("header_key"), h);
            }
            if (h[0x200] != 'N' || h[0x201] != 'C' || h[0x202] != 'A' || h[0x203] != '3')
            {
                throw new NotSupportedException("the LibHac stand-in reads NCA3 headers only (not NCA0/NCA2, or a wrong header_key)");
            }
            Header = new NcaHeader(h);
        }

        // Program NCAs: Code 0, Data 1, Logo 2; the others: Data 0 only.
        int Index(NcaSectionType type) =>
            Header.ContentType == NcaContentType.Program ? (int)type : type == NcaSectionType.Data ? 0 : -1;

        public bool SectionExists(NcaSectionType type) => Index(type) >= 0 && Header.IsSectionEnabled(Index(type));

        public IStorage OpenStorage(NcaSectionType type, IntegrityCheckLevel integrityCheckLevel)
        {
            if (!SectionExists(type))
            {
                throw new ArgumentException($"the NCA has no {type} section");
            }
            int i = Index(type);
            NcaFsHeader header = Header.GetFsHeader(i);
            byte[] fs = header.Bytes;
            if (header.ExistsSparseLayer() || Bin.I64(fs, 0x180) != 0)
            {
                throw new NotSupportedException("sparse and compressed layers (FS header 0x170, 0x180) are not built in the LibHac stand-in");
            }
            long start = Header.Start(i);
            IStorage section = _storage.Slice(start, Header.End(i) - start);
            if (fs[4] == 3)
            {
                var aes = Aes.Create();
                aes.Key = SectionKey();
                byte[] upper = fs[0x140..0x148];
                Array.Reverse(upper);
                IStorage raw = section;
                section = new IStorage(raw.Size, (o, d) => Ctr(raw, aes, upper, start, o, d));
            }
            else if (fs[4] != 1)
            {
                throw new NotSupportedException($"encryption type {fs[4]} (AES-XTS, AES-CTR-Ex) is not built in the LibHac stand-in");
            }
            bool check = integrityCheckLevel == IntegrityCheckLevel.ErrorOnInvalid;
            ReadOnlySpan<byte> hash = fs.AsSpan(8, 0xF8);
            if (fs[3] == 2)
            {
                // Hierarchical SHA-256: the master hash covers the table, the table each block of the data.
                IStorage table = section.Slice(Bin.I64(hash, 0x28), Bin.I64(hash, 0x30));
                IStorage data = section.Slice(Bin.I64(hash, 0x38), Bin.I64(hash, 0x40));
                return check ? Verify(data, Verify(table, IStorage.Of(hash[..0x20].ToArray()), (int)table.Size, false), Bin.I32(hash, 0x20), false) : data;
            }
            if (fs[3] == 3)
            {
                // IVFC: each level's blocks, zero-padded, are hashed in the level before; the last level is the data.
                IStorage level = IStorage.Of(hash.Slice(0xC0, Bin.I32(hash, 8)).ToArray());
                for (int l = 0; l < Bin.I32(hash, 0xC) - 1; l++)
                {
                    IStorage next = section.Slice(Bin.I64(hash, 0x10 + 0x18 * l), Bin.I64(hash, 0x18 + 0x18 * l));
                    level = check ? Verify(next, level, 1 << Bin.I32(hash, 0x20 + 0x18 * l), true) : next;
                }
                return level;
            }
            return section;
        }

        public IFileSystem OpenFileSystem(NcaSectionType type, IntegrityCheckLevel integrityCheckLevel) =>
            FileSystem(Header.GetFsHeader(Index(type)), OpenStorage(type, integrityCheckLevel));

        // A patch section without a relocation table (FS header 0x108) stands whole.
        public IStorage OpenStorageWithPatch(Nca patchNca, NcaSectionType type, IntegrityCheckLevel integrityCheckLevel) =>
            Bin.I64(patchNca.Header.GetFsHeader(patchNca.Index(type)).Bytes, 0x108) == 0 ? patchNca.OpenStorage(type, integrityCheckLevel)
                : throw new NotSupportedException("BKTR relocation (a patch with a relocation table) is not built in the LibHac stand-in");

        /// <summary>
        /// Only the patch NCA is read here; the base NCA (this) is never used, unlike LibHac, which
        /// lays the patch section over the base section through the relocation table.
        /// </summary>
        public IFileSystem OpenFileSystemWithPatch(Nca patchNca, NcaSectionType type, IntegrityCheckLevel integrityCheckLevel) =>
            FileSystem(patchNca.Header.GetFsHeader(patchNca.Index(type)), OpenStorageWithPatch(patchNca, type, integrityCheckLevel));

        // FS header 0x2: 0 RomFS, 1 PartitionFS.
        static IFileSystem FileSystem(NcaFsHeader fs, IStorage storage)
        {
            if (fs.Bytes[2] == 0)
            {
                return new RomFsFileSystem(storage);
            }
            var pfs = new PartitionFileSystem();
            pfs.Initialize(storage).ThrowIfFailure();
            return pfs;
        }

        // Key 2 of the key area under the key area key, or the title key of the rights ID under
        // the title KEK, of the header's key generation. Looked up on open: a ticket follows its NCAs.
        byte[] SectionKey()
        {
            byte[] h = Header.Bytes;
            int gen = Math.Max(h[0x206], h[0x220]);
            gen -= gen > 0 ? 1 : 0;
            string rights = Convert.ToHexString(h, 0x230, 16);
            if (rights.Trim('0').Length == 0)
            {
                return Ecb($"key_area_key_{new[] { "application", "ocean", "system" }[h[0x207]]}_{gen:x2}", h[0x320..0x330]);
            }
            return Ecb($"titlekek_{gen:x2}", _keys.ExternalKeySet.TitleKeys.TryGetValue(rights, out byte[] key) ? key
                : throw new KeyNotFoundException($"no title key for rights ID {rights}"));
        }

        byte[] Ecb(string kek, byte[] data)
        {
            using var aes = Aes.Create();
            aes.Key = _keys.Key(kek);
            return aes.DecryptEcb(data, PaddingMode.None);
        }

        // AES-CTR: the counter is the upper 8 bytes, then the absolute offset / 16 (big-endian).
        static Result Ctr(IStorage raw, Aes aes, byte[] upper, long start, long offset, Span<byte> destination)
        {
            long from = offset & ~15;
            var buf = new byte[(offset + destination.Length - from + 15) & ~15];
            Result r = raw.Read(from, buf);
            var ctr = new byte[buf.Length];
            for (int i = 0; i < buf.Length; i += 16)
            {
                upper.CopyTo(ctr, i);
                BinaryPrimitives.WriteInt64BigEndian(ctr.AsSpan(i + 8), (start + from + i) >> 4);
            }
            byte[] stream = aes.EncryptEcb(ctr, PaddingMode.None);
            for (int i = 0; i < destination.Length; i++)
            {
                destination[i] = (byte)(buf[offset - from + i] ^ stream[offset - from + i]);
            }
            return r;
        }

        // Reads data checked block by block against the SHA-256 table.
        static IStorage Verify(IStorage data, IStorage table, int block, bool pad) => new(data.Size, (offset, destination) =>
        {
            var buf = new byte[block];
            var want = new byte[32];
            for (long b = offset / block; b * block < offset + destination.Length; b++)
            {
                int n = (int)Math.Min(block, data.Size - b * block);
                Array.Clear(buf);
                Result r = data.Read(b * block, buf.AsSpan(0, n));
                if (r.IsFailure() || (r = table.Read(b * 32, want)).IsFailure())
                {
                    return r;
                }
                if (!SHA256.HashData(buf.AsSpan(0, pad ? block : n)).AsSpan().SequenceEqual(want))
                {
                    return HashMismatch;
                }
                long from = Math.Max(offset, b * block), to = Math.Min(offset + destination.Length, b * block + n);
                buf.AsSpan((int)(from - b * block), (int)(to - from)).CopyTo(destination[(int)(from - offset)..]);
            }
            return Result.Success;
        });

        // AES-XTS over 0x200-byte sectors numbered from 0; the tweak is the sector number, big-endian.
        static byte[] Xts(byte[] key, byte[] data)
        {
            using Aes k1 = Aes.Create(), k2 = Aes.Create();
            k1.Key = key[..16];
            k2.Key = key[16..32];
            var plain = new byte[data.Length];
            for (int s = 0; s < data.Length / 0x200; s++)
            {
                var t = new byte[16];
                BinaryPrimitives.WriteInt64BigEndian(t.AsSpan(8), s);
                t = k2.EncryptEcb(t, PaddingMode.None);
                for (int b = s * 0x200; b < (s + 1) * 0x200; b += 16)
                {
                    var x = new byte[16];
                    for (int i = 0; i < 16; i++) x[i] = (byte)(data[b + i] ^ t[i]);
                    x = k1.DecryptEcb(x, PaddingMode.None);
                    int carry = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        plain[b + i] = (byte)(x[i] ^ t[i]);
                        int next = t[i] >> 7;
                        t[i] = (byte)(t[i] << 1 | carry);
                        carry = next;
                    }
                    t[0] ^= (byte)(carry * 0x87);
                }
            }
            return plain;
        }
    }
}
