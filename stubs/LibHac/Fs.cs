// Stands in for LibHac (not served by any registry here): storages, files and the PFS0, HFS0, XCI
// and RomFS file systems, read-only, with only the members that nx_extract calls.
using System.Text;
using LibHac.Common;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.FsSystem;
using LibHac.FsSystem.Impl;
using LibHac.Tools.FsSystem;
using Microsoft.Win32.SafeHandles;

namespace LibHac.Fs
{
    // Bytes of a fixed size, read through a delegate; a read past the end fails.
    public class IStorage
    {
        internal delegate Result Reader(long offset, Span<byte> destination);

        internal readonly long Size;
        readonly Reader _read;

        internal IStorage(long size, Reader read)
        {
            Size = size;
            _read = read;
        }

        public Result Read(long offset, Span<byte> destination) =>
            offset < 0 || offset + destination.Length > Size ? new Result(2, 3005) : _read(offset, destination);

        internal IStorage Slice(long offset, long size) => new(size, (o, d) => Read(offset + o, d));

        internal static IStorage Of(byte[] data) => new(data.Length, (o, d) =>
        {
            data.AsSpan((int)o, d.Length).CopyTo(d);
            return Result.Success;
        });
    }

    [Flags]
    public enum OpenMode { Read = 1 }

    public enum ReadOption { None }

    public enum DirectoryEntryType { Directory, File }

    [Flags]
    public enum SearchOptions { Default = 0, RecurseSubdirectories = 1 }

    public readonly struct RightsId
    {
        internal readonly string Hex;

        public RightsId(ReadOnlySpan<byte> value) => Hex = Convert.ToHexString(value);
    }
}

namespace LibHac.Fs.Fsa
{
    // A file: a window of its file system's storage.
    public class IFile
    {
        internal readonly IStorage Storage;

        internal IFile(IStorage storage) => Storage = storage;

        public Result Read(out long bytesRead, long offset, Span<byte> destination, ReadOption option = ReadOption.None)
        {
            bytesRead = Math.Clamp(Storage.Size - offset, 0, destination.Length);
            return Storage.Read(offset, destination[..(int)bytesRead]);
        }

        public Result GetSize(out long size)
        {
            size = Storage.Size;
            return Result.Success;
        }
    }

    // A read-only file system: its entries, parents before children, and each file's storage.
    public abstract class IFileSystem
    {
        internal readonly List<DirectoryEntryEx> Entries = new();
        readonly Dictionary<string, IStorage> _files = new(StringComparer.Ordinal);

        // A file, or a directory where file is null.
        internal void Add(string path, IStorage file)
        {
            Entries.Add(new DirectoryEntryEx
            {
                Name = path[(path.LastIndexOf('/') + 1)..], FullPath = path, Size = file?.Size ?? 0,
                Type = file is null ? DirectoryEntryType.Directory : DirectoryEntryType.File,
            });
            if (file is not null)
            {
                _files[path] = file;
            }
        }

        internal bool TryGetFile(string path, out IStorage file) => _files.TryGetValue(path, out file);

        // A path that is not a file is a failed Result (2-0001).
        public Result OpenFile(ref UniqueRef<IFile> file, U8Span path, OpenMode mode)
        {
            if (!TryGetFile(path.ToString(), out IStorage s))
            {
                return new Result(2, 1);
            }
            file.Reset(new IFile(s));
            return Result.Success;
        }
    }
}

namespace LibHac.FsSystem
{
    public enum IntegrityCheckLevel { WarnOnInvalid, ErrorOnInvalid }

    public class LocalStorage : IStorage
    {
        public LocalStorage(string path, FileAccess access) : this(File.OpenHandle(path, FileMode.Open, access)) { }

        LocalStorage(SafeFileHandle file) : base(RandomAccess.GetLength(file), (o, d) =>
        {
            RandomAccess.Read(file, d, o);
            return Result.Success;
        })
        {
        }
    }

    // A PFS0 (NSP, PartitionFS section) or HFS0 (XCI partition).
    public class PartitionFileSystem : IFileSystem
    {
        public Result Initialize(IStorage baseStorage) => PartitionFormat.Read(baseStorage, this);
    }
}

namespace LibHac.FsSystem.Impl
{
    // The layout PFS0 and HFS0 share: "PFS0"/"HFS0", u32 entry count, u32 string table size, 4
    // reserved; entries of 0x18 (PFS0) or 0x40 (HFS0) bytes (u64 offset, u64 size, u32 name offset,
    // ...); the string table; the file data.
    internal static class PartitionFormat
    {
        internal static Result Read(IStorage storage, IFileSystem into)
        {
            var h = new byte[0x10];
            Result r = storage.Read(0, h);
            string magic = Encoding.ASCII.GetString(h, 0, 4);
            int size = magic == "PFS0" ? 0x18 : magic == "HFS0" ? 0x40 : 0;
            if (r.IsFailure() || size == 0)
            {
                return r.IsFailure() ? r : new Result(2, 4501);
            }
            int n = Bin.I32(h, 4), names = 0x10 + n * size;
            var t = new byte[names + Bin.I32(h, 8)];
            if ((r = storage.Read(0, t)).IsFailure())
            {
                return r;
            }
            for (int i = 0; i < n; i++)
            {
                int e = 0x10 + i * size, name = names + Bin.I32(t, e + 0x10);
                into.Add("/" + Encoding.UTF8.GetString(t, name, Array.IndexOf(t, (byte)0, name) - name),
                    storage.Slice(t.Length + Bin.I64(t, e), Bin.I64(t, e + 8)));
            }
            return Result.Success;
        }
    }
}

namespace LibHac.Tools.Fs
{
    public enum XciPartitionType { Secure }

    // A game card image: "HEAD" at 0x100, the root HFS0 at the u64 offset at 0x130; its entries
    // are the HFS0 partitions.
    public class Xci
    {
        readonly PartitionFileSystem _root = new();

        public Xci(Common.Keys.KeySet keySet, IStorage storage)
        {
            var h = new byte[8];
            storage.Read(0x130, h).ThrowIfFailure();
            long at = Bin.I64(h, 0);
            _root.Initialize(storage.Slice(at, storage.Size - at)).ThrowIfFailure();
        }

        static string Name(XciPartitionType type) => "/" + type.ToString().ToLowerInvariant();

        public bool HasPartition(XciPartitionType type) => _root.TryGetFile(Name(type), out _);

        public IFileSystem OpenPartition(XciPartitionType type)
        {
            var p = new PartitionFileSystem();
            p.Initialize(_root.TryGetFile(Name(type), out IStorage s) ? s : throw new ArgumentException($"no {type} partition")).ThrowIfFailure();
            return p;
        }
    }
}

namespace LibHac.Tools.FsSystem
{
    public class DirectoryEntryEx
    {
        public string Name { get; init; }
        public string FullPath { get; init; }
        public DirectoryEntryType Type { get; init; }
        public long Size { get; init; }
    }

    public static class FileSystemExtensions
    {
        // The entries whose names end as the pattern after its leading '*' ("*", "*.cnmt").
        public static IEnumerable<DirectoryEntryEx> EnumerateEntries(this IFileSystem fs, string searchPattern, SearchOptions options) =>
            fs.Entries.Where(e => (options.HasFlag(SearchOptions.RecurseSubdirectories) || e.FullPath.LastIndexOf('/') == 0) &&
                e.Name.EndsWith(searchPattern.TrimStart('*'), StringComparison.OrdinalIgnoreCase));

        public static IStorage AsStorage(this IFile file) => file.Storage;

        public static Stream AsStream(this IFile file)
        {
            var b = new byte[file.Storage.Size];
            file.Storage.Read(0, b).ThrowIfFailure();
            return new MemoryStream(b);
        }
    }
}

namespace LibHac.Tools.FsSystem.RomFs
{
    // A RomFS: header (u64 size, then offset and size of the directory hash table, directory
    // table, file hash table and file table, then the data offset), walked by name from the root.
    public class RomFsFileSystem : IFileSystem
    {
        public RomFsFileSystem(IStorage storage)
        {
            var h = new byte[0x50];
            storage.Read(0, h).ThrowIfFailure();
            byte[] dirs = Table(storage, h, 0x18), files = Table(storage, h, 0x38);
            long data = Bin.I64(h, 0x48);
            Walk(0, "");

            void Walk(int dir, string path)
            {
                for (int f = Bin.I32(dirs, dir + 0xC); f != -1; f = Bin.I32(files, f + 4))
                {
                    Add($"{path}/{Encoding.UTF8.GetString(files, f + 0x20, Bin.I32(files, f + 0x1C))}",
                        storage.Slice(data + Bin.I64(files, f + 8), Bin.I64(files, f + 0x10)));
                }
                for (int d = Bin.I32(dirs, dir + 8); d != -1; d = Bin.I32(dirs, d + 4))
                {
                    string sub = $"{path}/{Encoding.UTF8.GetString(dirs, d + 0x18, Bin.I32(dirs, d + 0x14))}";
                    Add(sub, null);
                    Walk(d, sub);
                }
            }
        }

        static byte[] Table(IStorage storage, byte[] header, int at)
        {
            var t = new byte[Bin.I64(header, at + 8)];
            storage.Read(Bin.I64(header, at), t).ThrowIfFailure();
            return t;
        }
    }
}
