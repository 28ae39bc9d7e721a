using System;
using System.IO;
using System.Text;

namespace Dallevo.Core.Networking.SilkroadSecurityAPI
{
    /// <summary>
    /// One message: an opcode and a little-endian payload. A new packet is written through a
    /// BufferBuilder, then locked and read; packets that arrive from a Connection come locked.
    /// Writes after Lock, and reads before it or past the end, throw.
    /// </summary>
    public class Packet
    {
        /// <summary>Code page of the text that WriteAscii and ReadAscii carry.</summary>
        private const int AsciiCodePage = 1252;

        private readonly BufferBuilder m_writer = new BufferBuilder();
        private byte[] m_data;
        private int m_position;

        public ushort Opcode { get; }
        public bool Encrypted { get; }
        /// <summary>The payload's length in bytes.</summary>
        public int Length => m_data?.Length ?? m_writer.Length;

        public Packet(ushort opcode) : this(opcode, false)
        {
        }

        public Packet(ushort opcode, bool encrypted)
        {
            Opcode = opcode;
            Encrypted = encrypted;
        }

        internal Packet(ushort opcode, bool encrypted, byte[] payload) : this(opcode, encrypted)
        {
            m_data = payload;
        }

        public void Lock()
        {
            m_data ??= m_writer.GetBytes();
        }

        /// <summary>A copy of the whole payload, whatever has been read of it.</summary>
        public byte[] GetBytes() => m_data != null ? (byte[])m_data.Clone() : m_writer.GetBytes();

        private BufferBuilder Writer => m_data == null ? m_writer : throw new InvalidOperationException("Cannot write to a locked packet.");

        public void WriteUInt8(byte value) => Writer.Write(value);
        public void WriteBool(bool value) => Writer.Write((byte)(value ? 1 : 0));
        public void WriteUInt16(ushort value) => Writer.Write(value);
        public void WriteUInt32(uint value) => Writer.Write(value);
        public void WriteUInt64(ulong value) => Writer.Write(value);
        public void WriteBytes(byte[] value) => Writer.Write(value);

        /// <summary>A 16-bit length, then the text in the Windows-1252 code page.</summary>
        public void WriteAscii(string value)
        {
            var bytes = Encoding.GetEncoding(AsciiCodePage).GetBytes(value ?? string.Empty);
            var writer = Writer;
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (m_data == null)
                throw new InvalidOperationException("Cannot read from a packet before it is locked.");
            if (count < 0 || m_position + count > m_data.Length)
                throw new EndOfStreamException($"Packet 0x{Opcode:X4}: reading {count} bytes at {m_position} passes its {m_data.Length}-byte end.");
            var span = m_data.AsSpan(m_position, count);
            m_position += count;
            return span;
        }

        public byte ReadUInt8() => Take(1)[0];
        public sbyte ReadInt8() => (sbyte)Take(1)[0];
        public bool ReadBool() => Take(1)[0] != 0;
        public ushort ReadUInt16() => BitConverter.ToUInt16(Take(2));
        public uint ReadUInt32() => BitConverter.ToUInt32(Take(4));
        public long ReadInt64() => BitConverter.ToInt64(Take(8));
        public string ReadAscii() => Encoding.GetEncoding(AsciiCodePage).GetString(Take(ReadUInt16()));
    }
}
