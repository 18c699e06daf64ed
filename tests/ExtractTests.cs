using System.Diagnostics;
using System.Text;

// Runs the built nx_extract.dll as a user does, on packages that Pack writes into a temporary folder.
public class ExtractTests : IDisposable
{
    /// <summary>
    /// The tool is looked up in the src project's build output of the same configuration and
    /// framework. If the base directory has no "tests/bin" segment, Replace changes nothing and the
    /// tool is looked for beside the tests.
    /// </summary>
    static readonly string Dll = Path.Combine(AppContext.BaseDirectory.Replace(
        $"tests{Path.DirectorySeparatorChar}bin", $"src{Path.DirectorySeparatorChar}bin"), "nx_extract.dll");
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose deletes
    /// with all it holds.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("nx_extract").FullName;
    readonly string _keys;

    public ExtractTests() => _keys = Pack.Keys(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    string P(string name) => Path.Combine(_dir, name);

    (int Code, string Out) Run(string[] args, string titleKeys = null)
    {
        // The working directory is the temporary folder, so relative paths such as "base.nsp" or
        // "two.img" resolve inside it.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _dir };
        psi.ArgumentList.Add(Dll);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["ENGAGE_TITLE_KEYS"] = titleKeys;
        using var p = Process.Start(psi);
        // Standard error is drained asynchronously while standard output is read. Reading them one
        // after the other could deadlock once the tool fills the other pipe's buffer.
        Task<string> err = p.StandardError.ReadToEndAsync();
        // Standard output comes first and standard error after it, so one Contains match never
        // spans both streams.
        string output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>
    /// Keys are paths starting with "/", appended to dir. The count check also fails on extra files
    /// that the dictionary does not name.
    /// </summary>
    static void AssertTree(Dictionary<string, byte[]> files, string dir)
    {
        foreach ((string path, byte[] data) in files)
        {
            Assert.Equal(data, File.ReadAllBytes(dir + path));
        }
        Assert.Equal(files.Count, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
    }

    (int Code, string Out) Extract(Game game, string outDir, params string[] flags) =>
        Run([_keys, Pack.Nsp(P(outDir + ".nsp"), game.Entries()), "-", P(outDir), .. flags]);

    [Fact]
    public void TooFewArgumentsPrintTheUsage()
    {
        // Only three arguments, without the output folder, must give exit code 2 and the usage
        // line.
        var (code, output) = Run([_keys, "base.nsp", "-"]);
        Assert.Equal(2, code);
        Assert.Contains("usage: nx_extract <prod.keys> <base.nsp> <update.nsp|->", output);
    }

    [Fact]
    public void KeyFileErrorsExit2()
    {
        File.WriteAllText(P("bad.keys"), "header_key = not hex\n");
        foreach ((string keys, string titleKeys, string message) in new[]
        {
            ("", null, "Missing prod.keys path"), (P("none.keys"), null, "The prod.keys (argument 1 / input.keys) file does not exist"),
            (_keys, P("none.txt"), "The title.keys (ENGAGE_TITLE_KEYS / input.title_keys) file does not exist"),
            (P("bad.keys"), null, "Cannot read the configured key files"),
        })
        {
            // base.nsp is never written, so each case must fail on its key file, with code 2,
            // rather than on the missing package.
            var (code, output) = Run([keys, "base.nsp", "-", P("out")], titleKeys);
            Assert.Equal(2, code);
            Assert.Contains(message, output);
        }
    }

    [Fact]
    public void ExtractsABaseGame()
    {
        var game = new Game();
        var (code, output) = Extract(game, "out");
        Assert.Equal(0, code);
        // The expected output uses "\n" line breaks. Its title, version, name and icon size come
        // from Game's defaults.
        Assert.Contains("title 0100000000010000\ndisplay version 1.2.0\nname Test Game\nicon AmericanEnglish (768 bytes)\n", output);
        Assert.Contains($"main build id {Convert.ToHexString(game.BuildId).ToLowerInvariant()}", output);
        Assert.Contains("ExeFS: 2 files 0.0 MB, 0 identical to the compare dir (cloned), 0.0 MB newly written", output);
        Assert.Contains("RomFS: 3 files", output);
        Assert.Equal(game.Nacp, File.ReadAllBytes(P("out/control.nacp")));
        Assert.Equal(game.Icon, File.ReadAllBytes(P("out/icon.jpg")));
        Assert.Equal(game.Nso, File.ReadAllBytes(P("out/ExeFS/main")));
        AssertTree(game.RomFs, P("out/RomFS"));
        Assert.Contains("no icon in the control data", Extract(new Game { Icon = null }, "plain").Out);
    }

    [Fact]
    public void ExtractsABaseGameWithItsUpdate()
    {
        string nsp = Pack.Nsp(P("base.nsp"), new Game().Entries());
        var update = new Game
        {
            MetaId = 0x0100000000010800, MetaType = 0x81, Version = 0x10000, Display = "1.3.0", BuildId = Pack.Bytes(16, 20),
            RomFs = new() { ["/a.txt"] = "patched"u8.ToArray(), ["/new/d.bin"] = Pack.Bytes(0x900, 21) },
        };
        var (code, output) = Run([_keys, nsp, Pack.Nsp(P("update.nsp"), update.Entries()), P("out")]);
        Assert.Equal(0, code);
        Assert.Contains("title 0100000000010000, update 0100000000010000\ndisplay version 1.3.0\n", output);
        Assert.Equal(update.Nso, File.ReadAllBytes(P("out/ExeFS/main")));
        Assert.Equal(update.Nacp, File.ReadAllBytes(P("out/control.nacp")));
        AssertTree(update.RomFs, P("out/RomFS"));

        // A different program ID means the update holds no Program NCA of the base program, so the
        // run must fail.
        var other = new Game { Id = 0x0100000000020000, MetaId = 0x0100000000020800, MetaType = 0x81 };
        (code, output) = Run([_keys, nsp, Pack.Nsp(P("other.nsp"), other.Entries()), P("out2")]);
        Assert.NotEqual(0, code);
        Assert.Contains("no Program NCA of the base game's program in the update NSP", output);
    }

    [Fact]
    public void AppPicksOneTitleOfAMergedPackage()
    {
        var first = new Game();
        var second = new Game { Id = 0x0100000000020000, Name = "Second Game" };
        string nsp = Pack.Nsp(P("merged.nsp"), first.Entries().Concat(second.Entries()));
        var (code, output) = Run([_keys, nsp, "-", P("out"), "--app", "0100000000020000"]);
        Assert.Equal(0, code);
        Assert.Contains("leaving out 2 NCAs of merged.nsp that its Application content meta does not list", output);
        Assert.Contains("title 0100000000020000\ndisplay version 1.2.0\nname Second Game\n", output);

        (code, output) = Run([_keys, nsp, "-", P("out2"), "--app", "0100000000030000"]);
        Assert.NotEqual(0, code);
        Assert.Contains("merged.nsp has no Application content meta of title 0100000000030000; it has 0100000000010000, 0100000000020000", output);

        // Prefixing "x" breaks the match between the CNMT's NCA IDs and the file names, so the
        // tool falls back to reading every NCA.
        string renamed = Pack.Nsp(P("renamed.nsp"), first.Entries().Select(e => ("x" + e.Name, e.Data)));
        (code, output) = Run([_keys, renamed, "-", P("out3"), "--app", "0100000000010000"]);
        Assert.Equal(0, code);
        Assert.Contains("[RED] no NCA of renamed.nsp matches its Application content meta by name (renamed NCA files?); reading all 3", output);
    }

    [Fact]
    public void SparseBaseWithoutUpdateExits4()
    {
        var (code, output) = Extract(new Game { Sparse = true }, "out");
        Assert.Equal(4, code);
        Assert.Contains("[RED] the base game's program is sparse: it can be read only with its update NSP", output);
    }

    [Fact]
    public void ExtractsFromAnXci()
    {
        var game = new Game();
        var (code, output) = Run([_keys, Pack.Xci(P("game.xci"), game.Entries()), "-", P("out")]);
        Assert.Equal(0, code);
        Assert.Contains("title 0100000000010000\n", output);
        AssertTree(game.RomFs, P("out/RomFS"));
    }

    [Fact]
    public void TitleKeysFromACommonTicketOrTheTitleKeysFile()
    {
        // Ticket 0 gives a common ticket and 1 a ticket the tool rejects. With -1 the title key
        // must come from the file named by ENGAGE_TITLE_KEYS.
        var game = new Game { TitleKey = Pack.Bytes(16, 30), Ticket = 0 };
        Assert.Equal(0, Extract(game, "ticket").Code);
        AssertTree(game.RomFs, P("ticket/RomFS"));

        game.Ticket = -1;
        File.WriteAllText(P("title.keys"), game.TitleKeysLine + "\n");
        Assert.Equal(0, Run([_keys, Pack.Nsp(P("keys.nsp"), game.Entries()), "-", P("keys")], P("title.keys")).Code);
        AssertTree(game.RomFs, P("keys/RomFS"));

        game.Ticket = 1;
        var (code, output) = Extract(game, "personal");
        Assert.NotEqual(0, code);
        Assert.Contains($"[RED] {Convert.ToHexString(game.RightsId).ToLowerInvariant()}.tik is not a common ticket", output);
    }

    // Finds a file of a RomFS image by walking its table from the root.
    static byte[] ImageFile(byte[] img, string path)
    {
        // The header holds the table offset at 8 and the entry count at 0x18. The names follow the
        // 0x18-byte entries: with 6 entries they start at tables + 0x90.
        long tables = BitConverter.ToInt64(img, 8), names = tables + 0x18 * BitConverter.ToInt64(img, 0x18);
        long At(long i, int field) => BitConverter.ToInt64(img, (int)(tables + 0x18 * i + field));
        // Field 0x10 holds the name offset in its low 32 bits and the name length in the next 16.
        string Name(long i) => Encoding.UTF8.GetString(img, (int)(names + (uint)At(i, 0x10)), (ushort)(At(i, 0x10) >> 32));
        long e = 0;
        foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // For a directory, fields 0 and 8 are the first child index and the child count.
            // Single throws when no child, or more than one, has the name.
            e = Enumerable.Range((int)At(e, 0), (int)At(e, 8)).Single(c => Name(c) == part);
        }
        // For a file, the same fields are the data offset in the image and the length.
        return img[(int)At(e, 0)..(int)(At(e, 0) + At(e, 8))];
    }

    [Fact]
    public void WritesARomFsImage()
    {
        var game = new Game();
        var (code, output) = Extract(game, "out", "--romfs-image");
        Assert.Equal(0, code);
        byte[] img = File.ReadAllBytes(P("out/RomFS.img"));
        Assert.Equal("DMROMFS1", Encoding.ASCII.GetString(img, 0, 8));
        // The 6 entries are root, /a.txt, /dir, /dir/c.nro, /dir/sub and /dir/sub/b.bin.
        Assert.Equal(6, BitConverter.ToInt64(img, 0x18));
        // The size at 0x10 equals everything from the table offset to the end, so the table and
        // names close the image.
        Assert.Equal(img.Length - BitConverter.ToInt64(img, 8), BitConverter.ToInt64(img, 0x10));
        Assert.Equal(game.RomFs["/dir/sub/b.bin"], ImageFile(img, "/dir/sub/b.bin"));
        Assert.Contains("RomFS.img: 3 files 0.0 MB, image with 6 entries", output);
    }

    [Fact]
    public void WritesARomFsManifest()
    {
        var game = new Game();
        Assert.Equal(0, Extract(game, "out", "--manifest").Code);
        // Rows are sorted by path. A file under 32 bytes, like the 11-byte /a.txt, shows all of
        // its bytes as 22 hex digits.
        Assert.Equal(
        [
            "# path\tbytes\tfirst 32 bytes (hex)", "/a.txt\t11\t68656c6c6f20776f726c64",
            $"/dir/c.nro\t256\t{Convert.ToHexString(game.RomFs["/dir/c.nro"], 0, 32).ToLowerInvariant()}",
            $"/dir/sub/b.bin\t1536\t{Convert.ToHexString(game.RomFs["/dir/sub/b.bin"], 0, 32).ToLowerInvariant()}",
        ], File.ReadAllLines(P("out/romfs_manifest.tsv")));
        Assert.Equal(game.RomFs["/dir/c.nro"], File.ReadAllBytes(P("out/romfs_nro/dir/c.nro")));
        // Manifest mode copies only .nro files and writes no RomFS folder.
        Assert.False(Directory.Exists(P("out/RomFS")));
    }

    [Fact]
    public void ProgramWithoutDataSectionGivesAnEmptyRomFs()
    {
        string nsp = Pack.Nsp(P("nodata.nsp"), new Game { RomFs = null }.Entries());
        foreach (string flag in new[] { "", "--romfs-image", "--manifest" })
        {
            // The flag also names the output folder, so "" writes to "out" and the others to
            // "out--romfs-image" and "out--manifest".
            var (code, output) = Run([_keys, nsp, "-", P("out" + flag), .. flag == "" ? Array.Empty<string>() : [flag]]);
            Assert.Equal(0, code);
            Assert.Contains("program has no data section: empty RomFS", output);
        }
        Assert.Empty(Directory.GetFileSystemEntries(P("out/RomFS")));
        // An empty image still holds one entry, the root.
        Assert.Equal(1, BitConverter.ToInt64(File.ReadAllBytes(P("out--romfs-image/RomFS.img")), 0x18));
        Assert.Equal("# path\tbytes\tfirst 32 bytes (hex)\n", File.ReadAllText(P("out--manifest/romfs_manifest.tsv")));
    }

    [Fact]
    public void FilesEqualToTheCompareDirAreCloned()
    {
        var game = new Game();
        Assert.Equal(0, Extract(game, "first").Code);
        game.RomFs["/a.txt"] = "changed"u8.ToArray();
        // The fifth argument is the compare folder. Only /a.txt changed, so 2 of the 3 files are
        // cloned.
        var (code, output) = Run([_keys, Pack.Nsp(P("second.nsp"), game.Entries()), "-", P("second"), P("first/RomFS")]);
        Assert.Equal(0, code);
        Assert.Contains("RomFS: 3 files 0.0 MB, 2 identical to the compare dir (cloned), 0.0 MB newly written", output);
        AssertTree(game.RomFs, P("second/RomFS"));
    }

    [Fact]
    public void DamagedFilesAreReportedOrWrittenAsRead()
    {
        // The damage flips byte DamageAt, 0 by default, with 0xFF, as asRead shows. Exit code 3
        // means damage was found.
        var game = new Game { Damage = "/dir/sub/b.bin" };
        var (code, output) = Extract(game, "out");
        Assert.Equal(3, code);
        Assert.Contains("[RED] hash check failed: /dir/sub/b.bin\n[RED] the NSP is damaged: 1 files fail", output);
        // Without --allow-damaged the damaged file is not written, while the intact ones still
        // are.
        Assert.False(File.Exists(P("out/RomFS/dir/sub/b.bin")));
        Assert.Equal(game.RomFs["/a.txt"], File.ReadAllBytes(P("out/RomFS/a.txt")));

        Assert.Equal(0, Extract(game, "allowed", "--allow-damaged").Code);
        byte[] asRead = game.RomFs["/dir/sub/b.bin"].ToArray();
        asRead[0] ^= 0xFF;
        Assert.Equal(asRead, File.ReadAllBytes(P("allowed/RomFS/dir/sub/b.bin")));

        // In image mode a damaged file stops the whole image from being written.
        Assert.Equal(3, Extract(game, "image", "--romfs-image").Code);
        Assert.False(File.Exists(P("image/RomFS.img")));
        Assert.Equal(0, Extract(game, "image2", "--romfs-image", "--allow-damaged").Code);
        Assert.Equal(asRead, ImageFile(File.ReadAllBytes(P("image2/RomFS.img")), "/dir/sub/b.bin"));

        // A damaged file with a same-size counterpart in the compare dir is reported, not a crash.
        Assert.Equal(3, Run([_keys, P("out.nsp"), "-", P("cmp"), P("allowed/RomFS")]).Code);
        Assert.False(File.Exists(P("cmp/RomFS/dir/sub/b.bin")));
        // The ExeFS damage flips the last NPDM byte, as the expected bytes show. With
        // --allow-damaged both damaged files are written as read.
        var exefs = new Game { Npdm = Pack.Bytes(0x1800, 7), DamageNpdm = true, Damage = "/dir/sub/b.bin" };
        Assert.Equal(0, Extract(exefs, "exefs", "--allow-damaged").Code);
        Assert.Equal([.. exefs.Npdm[..^1], (byte)(exefs.Npdm[^1] ^ 0xFF)], File.ReadAllBytes(P("exefs/ExeFS/main.npdm")));
        Assert.Equal(asRead, File.ReadAllBytes(P("exefs/RomFS/dir/sub/b.bin")));

        Assert.Equal(3, Extract(game, "manifest", "--manifest").Code);
        // The manifest still lists the damaged file even though the run exits 3.
        Assert.Contains("/dir/sub/b.bin\t1536\t", File.ReadAllLines(P("manifest/romfs_manifest.tsv")));
        // The flip sits at 0x300 of a 0x400-byte file, so the expected copy flips the same byte.
        var nro = new Game { Damage = "/dir/c.nro", DamageAt = 0x300 };
        nro.RomFs["/dir/c.nro"] = Pack.Bytes(0x400, 3);
        Assert.Equal(0, Extract(nro, "manifest2", "--manifest", "--allow-damaged").Code);
        byte[] nroAsRead = nro.RomFs["/dir/c.nro"].ToArray();
        nroAsRead[0x300] ^= 0xFF;
        Assert.Equal(nroAsRead, File.ReadAllBytes(P("manifest2/romfs_nro/dir/c.nro")));
    }

    [Fact]
    public void ExtractsAddOnContent()
    {
        var one = new Game { Id = 0x0100000000011001, MetaType = 0x82, Aoc = 5 };
        var two = new Game { Id = 0x0100000000011002, MetaType = 0x82, Aoc = 4, RomFs = new() { ["/two.bin"] = Pack.Bytes(0x300, 40) } };
        string nsp = Pack.Nsp(P("dlc.nsp"), one.Entries().Concat(two.Entries()));
        // Without a title ID after the output folder, the first add-on, 0100000000011001, is
        // extracted.
        var (code, output) = Run([_keys, "--aoc", nsp, P("one")]);
        Assert.Equal(0, code);
        Assert.Contains("add-on content 0100000000011001\n", output);
        AssertTree(one.RomFs, P("one"));

        Assert.Equal(0, Run([_keys, "--aoc", nsp, P("two"), "0100000000011002"]).Code);
        AssertTree(two.RomFs, P("two"));
        // With --romfs-image the output path names the image file itself, relative to the working
        // directory.
        Assert.Equal(0, Run([_keys, "--aoc", nsp, "two.img", "0100000000011002", "--romfs-image"]).Code);
        Assert.Equal(two.RomFs["/two.bin"], ImageFile(File.ReadAllBytes(P("two.img")), "/two.bin"));

        (code, output) = Run([_keys, "--aoc", nsp, P("none"), "0100000000011003"]);
        Assert.NotEqual(0, code);
        Assert.Contains("no data NCA of add-on content 0100000000011003 in dlc.nsp", output);
    }

    // A base game, its update and an add-on content in one package.
    IEnumerable<(string Name, byte[] Data)> Bundle() => new Game().Entries()
        .Concat(new Game { MetaId = 0x0100000000010800, MetaType = 0x81, Version = 0x10000 }.Entries())
        .Concat(new Game { Id = 0x0100000000011001, MetaType = 0x82, Aoc = 5 }.Entries());

    static IEnumerable<(string Name, byte[] Data)> WithoutMeta(IEnumerable<(string Name, byte[] Data)> entries) =>
        entries.Where(e => !e.Name.EndsWith(".cnmt.nca"));

    [Fact]
    public void PrintsThePackagesTitleId()
    {
        // NSZ-like: the Program NCAs stored as .ncz, which are not opened.
        var nsz = Bundle().Select(e => e.Data[0x205] == 0 && !e.Name.EndsWith(".tik") ? (e.Name.Replace(".nca", ".ncz"), new byte[0x4000]) : e);
        foreach (string package in new[] { Pack.Nsp(P("t.nsp"), Bundle()), Pack.Xci(P("t.xci"), Bundle()), Pack.Nsp(P("t.nsz"), nsz) })
        {
            var (code, output) = Run([_keys, "--title", package]);
            Assert.Equal(0, code);
            // The output must be exactly this one line; nothing else may be printed.
            Assert.Equal("title 0100000000010000\n", output);
        }
        var none = Run([_keys, "--title", Pack.Nsp(P("none.nsp"), WithoutMeta(Bundle()))]);
        // A package without meta NCAs exits 5.
        Assert.Equal(5, none.Code);
        Assert.Contains("[RED] no meta NCA in none.nsp", none.Out);
    }

    [Fact]
    public void ListsTheContentMeta()
    {
        var (code, output) = Run([_keys, "--contents", Pack.Nsp(P("all.nsp"), Bundle())]);
        Assert.Equal(0, code);
        // The last column is the version: the update's 0x10000 prints as 65536. Rows follow the
        // package order.
        Assert.Equal("content Application 0100000000010000 0\ncontent Patch 0100000000010800 65536\n" +
            "content AddOnContent 0100000000011001 0\n", output);
        var none = Run([_keys, "--contents", Pack.Nsp(P("none.nsp"), WithoutMeta(Bundle()))]);
        Assert.Equal(5, none.Code);
        Assert.Contains("[RED] no content meta in none.nsp", none.Out);
    }
}
