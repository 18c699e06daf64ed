// Stands in for LibHac (not served by any registry here): results, owned references, paths, key
// files and content meta, with only the members that nx_extract calls.
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using LibHac.Common.Keys;
using LibHac.Fs;
using LibHac.Ncm;
using LibHac.Spl;

namespace LibHac
{
    // A Horizon result: module 0 is success.
    public readonly struct Result
    {
        public static readonly Result Success;
        public int Module { get; }
        public int Description { get; }

        public Result(int module, int description)
        {
            Module = module;
            Description = description;
        }

        public bool IsFailure() => Module != 0;

        public void ThrowIfFailure()
        {
            if (IsFailure())
            {
                throw new HorizonResultException(this);
            }
        }
    }

    public class HorizonResultException : Exception
    {
        public Result ResultValue { get; }

        public HorizonResultException(Result result) : base($"result {2000 + result.Module}-{result.Description:d4}") =>
            ResultValue = result;
    }

    // Little-endian fields of the formats.
    internal static class Bin
    {
        internal static int I32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b[at..]);
        internal static long I64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b[at..]);
    }
}

namespace LibHac.Common
{
    // An owned reference; OpenFile fills it through Ref.
    public struct UniqueRef<T> : IDisposable where T : class
    {
        T _value;

        public readonly T Get => _value;

        [UnscopedRef]
        public readonly ref UniqueRef<T> Ref => ref Unsafe.AsRef(in this);

        public T Release()
        {
            T v = _value;
            _value = null;
            return v;
        }

        internal void Reset(T value)
        {
            (_value as IDisposable)?.Dispose();
            _value = value;
        }

        public void Dispose() => Reset(null);
    }

    // A UTF-8 path.
    public readonly struct U8Span
    {
        readonly byte[] _value;

        internal U8Span(byte[] value) => _value = value;

        public override string ToString() => Encoding.UTF8.GetString(_value);
    }

    public static class StringExtensions
    {
        public static U8Span ToU8Span(this string value) => new(Encoding.UTF8.GetBytes(value));
    }
}

namespace LibHac.Common.Keys
{
    // The keys of prod.keys by name, and the title keys by rights ID (both still encrypted as stored).
    public class KeySet
    {
        public enum Mode { Prod }

        internal readonly Dictionary<string, byte[]> Keys = new(StringComparer.OrdinalIgnoreCase);
        public ExternalKeySet ExternalKeySet { get; } = new();

        internal byte[] Key(string name) =>
            Keys.TryGetValue(name, out byte[] key) ? key : throw new KeyNotFoundException($"{name} is not in the keys file");
    }

    public class ExternalKeySet
    {
        internal readonly Dictionary<string, byte[]> TitleKeys = new(StringComparer.OrdinalIgnoreCase);

        public Result Add(RightsId rightsId, AccessKey key)
        {
            TitleKeys[rightsId.Hex] = key.Value;
            return Result.Success;
        }
    }

    public static class ExternalKeyReader
    {
        // Lines "name = hex"; a value that is not hex is a FormatException.
        public static KeySet ReadKeyFile(string filename, string titleKeysPath = null, string consoleKeysPath = null,
            TextWriter logger = null, KeySet.Mode mode = KeySet.Mode.Prod)
        {
            // The logger and mode arguments are ignored in this stub, and no keys are derived from
            // the ones read, unlike LibHac, which derives the remaining keys from the loaded ones
            // after reading.
            var ks = new KeySet();
            foreach ((string path, Dictionary<string, byte[]> keys) in new[]
                { (filename, ks.Keys), (consoleKeysPath, ks.Keys), (titleKeysPath, ks.ExternalKeySet.TitleKeys) })
            {
                foreach (string line in path is null ? Array.Empty<string>() : File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        keys[line[..eq].Trim()] = Convert.FromHexString(line[(eq + 1)..].Trim());
                    }
                }
            }
            return ks;
        }
    }
}

namespace LibHac.Spl
{
    public readonly struct AccessKey
    {
        internal readonly byte[] Value;

        public AccessKey(ReadOnlySpan<byte> value) => Value = value.ToArray();
    }
}

namespace LibHac.Ncm
{
    // The type byte of a CNMT.
    public enum ContentMetaType : byte { Application = 0x80, Patch, AddOnContent, Delta }
}

namespace LibHac.Tools.Ncm
{
    // A CNMT: title ID, version, type and the NCA IDs of its content entries.
    public class Cnmt
    {
        public ulong TitleId { get; }
        public TitleVersion TitleVersion { get; }
        public ContentMetaType Type { get; }
        public CnmtContentEntry[] ContentEntries { get; }

        public Cnmt(Stream file)
        {
            var b = new byte[file.Length];
            file.ReadExactly(b);
            TitleId = (ulong)Bin.I64(b, 0);
            TitleVersion = new TitleVersion((uint)Bin.I32(b, 8));
            Type = (ContentMetaType)b[0xC];
            int at = 0x20 + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(0xE));
            ContentEntries = new CnmtContentEntry[BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(0x10))];
            for (int i = 0; i < ContentEntries.Length; i++)
            {
                ContentEntries[i] = new CnmtContentEntry(b[(at + 0x38 * i + 0x20)..(at + 0x38 * i + 0x30)]);
            }
        }
    }

    public class CnmtContentEntry
    {
        public byte[] NcaId { get; }

        internal CnmtContentEntry(byte[] ncaId) => NcaId = ncaId;
    }

    public class TitleVersion
    {
        public uint Version { get; }

        internal TitleVersion(uint version) => Version = version;
    }
}
