// Stand-in for PurrNet.Packing (PurrNet): packed ids and a byte-buffer packer that really writes and reads values.
using System;
using System.Collections.Generic;
using System.Text;

namespace PurrNet.Packing
{
    [Serializable]
    public struct PackedULong : IEquatable<PackedULong>
    {
        public ulong value;

        public PackedULong(ulong value)
        {
            this.value = value;
        }

        public static implicit operator ulong(PackedULong value) => value.value;

        public static implicit operator PackedULong(ulong value) => new PackedULong(value);

        public bool Equals(PackedULong other) => value == other.value;

        public override bool Equals(object obj) => obj is PackedULong other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value.ToString();
    }

    /// <summary>Packed bytes as carried in a packet.</summary>
    public readonly struct BitData
    {
        internal readonly byte[] bytes;

        public BitData(byte[] bytes)
        {
            this.bytes = bytes ?? Array.Empty<byte>();
        }
    }

    public class BitPacker : IDisposable
    {
        private byte[] _buffer = new byte[256];
        private int _position;
        private int _length;
        private bool _readMode;

        public void ResetPositionAndMode(bool readMode)
        {
            _position = 0;
            _readMode = readMode;
        }

        internal void Clear()
        {
            _length = 0;
            ResetPositionAndMode(false);
        }

        public void WriteBitDataWithoutConsumingIt(BitData data) => WriteBytes(data.bytes ?? Array.Empty<byte>());

        public BitData ToBitData() => new BitData(_buffer.AsSpan(0, _length).ToArray());

        public void WriteBytes(ReadOnlySpan<byte> bytes)
        {
            if (_readMode)
            {
                throw new InvalidOperationException("BitPacker is in read mode.");
            }
            if (_position + bytes.Length > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _position + bytes.Length));
            }
            bytes.CopyTo(_buffer.AsSpan(_position));
            _position += bytes.Length;
            _length = Math.Max(_length, _position);
        }

        public void ReadBytes(Span<byte> bytes)
        {
            if (!_readMode)
            {
                throw new InvalidOperationException("BitPacker is in write mode.");
            }
            if (_position + bytes.Length > _length)
            {
                throw new IndexOutOfRangeException("Not enough bits left to read.");
            }
            _buffer.AsSpan(_position, bytes.Length).CopyTo(bytes);
            _position += bytes.Length;
        }

        public void Dispose() => BitPackerPool.Free(this);
    }

    public static class BitPackerPool
    {
        private static readonly Stack<BitPacker> Pool = new Stack<BitPacker>();

        public static BitPacker Get(bool readMode = false)
        {
            BitPacker packer = Pool.Count > 0 ? Pool.Pop() : new BitPacker();
            packer.Clear();
            packer.ResetPositionAndMode(readMode);
            return packer;
        }

        public static void Free(BitPacker packer)
        {
            if (packer != null && !Pool.Contains(packer))
            {
                Pool.Push(packer);
            }
        }
    }

    /// <summary>Writes and reads values little-endian; arrays and strings carry a length prefix (-1 for null).</summary>
    public static class Packer<T>
    {
        public static void Write(BitPacker packer, T value) => Packer.Write(packer, typeof(T), value);

        public static void Read(BitPacker packer, ref T value) => value = (T)Packer.Read(packer, typeof(T));
    }

    internal static class Packer
    {
        internal static void Write(BitPacker packer, Type type, object value)
        {
            switch (value)
            {
                case null when type == typeof(byte[]) || type == typeof(string):
                    Write(packer, typeof(int), -1);
                    break;
                case byte[] bytes:
                    Write(packer, typeof(int), bytes.Length);
                    packer.WriteBytes(bytes);
                    break;
                case string text:
                    Write(packer, typeof(byte[]), Encoding.UTF8.GetBytes(text));
                    break;
                case bool flag:
                    packer.WriteBytes(new[] { flag ? (byte)1 : (byte)0 });
                    break;
                case int i:
                    packer.WriteBytes(BitConverter.GetBytes(i));
                    break;
                case ulong u:
                    packer.WriteBytes(BitConverter.GetBytes(u));
                    break;
                case float f:
                    packer.WriteBytes(BitConverter.GetBytes(f));
                    break;
                case PlayerID player:
                    Write(packer, typeof(ulong), player.id.value);
                    Write(packer, typeof(bool), player.isBot);
                    break;
                default:
                    // Only byte arrays and strings (null or not), bool, int, ulong, float and
                    // PlayerID are packed here, and any other type, PackedULong included, throws
                    // NotSupportedException, whereas PurrNet has packers for many more types.
                    throw new NotSupportedException("No packer for " + type);
            }
        }

        internal static object Read(BitPacker packer, Type type)
        {
            if (type == typeof(byte[]) || type == typeof(string))
            {
                int count = (int)Read(packer, typeof(int));
                if (count < 0) return null;
                var bytes = new byte[count];
                packer.ReadBytes(bytes);
                return type == typeof(string) ? Encoding.UTF8.GetString(bytes) : bytes;
            }
            if (type == typeof(PlayerID))
            {
                ulong id = (ulong)Read(packer, typeof(ulong));
                return new PlayerID(id, (bool)Read(packer, typeof(bool)));
            }
            int size = type == typeof(bool) ? 1
                : type == typeof(int) || type == typeof(float) ? 4
                : type == typeof(ulong) ? 8
                : throw new NotSupportedException("No packer for " + type);
            Span<byte> raw = stackalloc byte[size];
            packer.ReadBytes(raw);
            if (type == typeof(bool)) return raw[0] != 0;
            if (type == typeof(int)) return BitConverter.ToInt32(raw);
            if (type == typeof(ulong)) return BitConverter.ToUInt64(raw);
            return BitConverter.ToSingle(raw);
        }
    }
}
