/*
 * Builds a byte sequence in an array rented from the shared ArrayPool, and hands out a copy of the
 * bytes written so far. Values are either appended at the current end or placed at a given offset,
 * which can overwrite earlier bytes or push the end forward, leaving a zero-filled gap. Every
 * numeric Write stores its value little-endian, lowest byte first, so a uint 0x11223344 becomes 44
 * 33 22 11. Each write first calls Extend so the array can hold the new end. Each public write and
 * GetBytes runs under one lock, so a whole call finishes before another call on the same instance
 * can proceed.
 */
using System;
using System.Buffers;

namespace Dallevo.Core.Networking.SilkroadSecurityAPI
{
    public class BufferBuilder
    {
        /// <summary>
        /// Pooled storage whose length is the capacity. It can be larger than Length, and only the
        /// first Length bytes are content.
        /// </summary>
        private byte[] m_buffer;
        private readonly object m_locker;
        /// <summary>
        /// Index where the next append lands. Every method that changes it sets Length to the same
        /// value, so it always equals Length, and appends rely on that.
        /// </summary>
        private int m_position;

        /// <summary>
        /// Highest end reached by any write. An overwrite that stays inside this range leaves it
        /// unchanged.
        /// </summary>
        public int Length { get; private set; }
        /// <summary>
        /// Spare capacity before the next Extend must rent a new array. For example, a 128-byte
        /// array with 100 bytes written gives 28.
        /// </summary>
        public int BytesAvailable => Math.Max(0, m_buffer.Length - m_position);

        /// <summary>
        /// Gives the rented array back to the pool when the instance is collected.
        /// </summary>
        ~BufferBuilder()
        {
            ArrayPool<byte>.Shared.Return(m_buffer);
            m_buffer = null;
        }

        public BufferBuilder()
        {
            m_locker = new();
            // The default starting capacity is 128 bytes. Extend grows it when a write needs more
            // room. Pooled arrays are cleared, so a gap left by a positioned write reads as zeros.
            m_buffer = ArrayPool<byte>.Shared.Rent(128);
            Array.Clear(m_buffer);
            Length = 0;
            m_position = 0;
        }

        public BufferBuilder(int size)
        {
            m_locker = new();
            // The array comes from the shared pool, which may return one larger than size. It is
            // cleared, so a gap left by a positioned write reads as zeros.
            m_buffer = ArrayPool<byte>.Shared.Rent(size);
            Array.Clear(m_buffer);
            Length = 0;
            m_position = 0;
        }

        /// <summary>
        /// Rents a new array only when requiredSize exceeds the current capacity. It then copies
        /// the first Length bytes, zeroes the rest and returns the old array. Example: with a
        /// 128-byte array and Length 120, appending 16 bytes needs 136, so it rents at least 136,
        /// copies 120 bytes and clears the remainder.
        /// </summary>
        private void Extend(int requiredSize)
        {
            if (requiredSize > m_buffer.Length)
            {
                byte[] newBuffer = ArrayPool<byte>.Shared.Rent(requiredSize);
                System.Buffer.BlockCopy(m_buffer, 0, newBuffer, 0, Length);
                // Pooled arrays can hold bytes left by earlier renters, so this clearing is what
                // makes gaps read as zeros.
                Array.Clear(newBuffer, Length, newBuffer.Length - Length);
                ArrayPool<byte>.Shared.Return(m_buffer);
                m_buffer = newBuffer;
            }
        }

        /// <summary>
        /// Appends every byte of the array at the current end.
        /// </summary>
        public void Write(byte[] bytes)
        {
            lock (m_locker)
            {
                Extend(Length + bytes.Length);
                System.Buffer.BlockCopy(bytes, 0, m_buffer, m_position, bytes.Length);
                m_position += bytes.Length;
                Length += bytes.Length;
            }
        }

        /// <summary>
        /// Copies the array to the given offset. Length and position move only when the copy ends
        /// past the current Length.
        /// </summary>
        public void Write(byte[] bytes, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + bytes.Length);
                System.Buffer.BlockCopy(bytes, 0, m_buffer, offset, bytes.Length);

                // Example: with Length 10, writing 4 bytes at offset 8 ends at 12, so Length
                // becomes 12. Writing them at offset 2 ends at 6, so Length stays 10.
                if (Length < offset + bytes.Length)
                    Length = m_position = offset + bytes.Length;
            }
        }

        public void Write(byte value)
        {
            lock (m_locker)
            {
                Extend(Length + 1);
                m_buffer[m_position++] = value;
                Length += 1;
            }
        }

        /// <summary>
        /// Same end-moving rule as the other positioned writes, for a single byte.
        /// </summary>
        public void Write(byte value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 1);
                m_buffer[offset] = value;

                if (Length < offset + 1)
                    m_position = Length = offset + 1;
            }
        }

        public void Write(sbyte value)
        {
            lock (m_locker)
            {
                Extend(Length + 1);
                m_buffer[m_position++] = (byte)value;
                Length += 1;
            }
        }

        public void Write(sbyte value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 1);
                m_buffer[offset] = (byte)value;

                if (Length < offset + 1)
                    m_position = Length = offset + 1;
            }
        }

        /// <summary>
        /// Appends two bytes, low byte first, so 0x1234 is stored as 34 12.
        /// </summary>
        public void Write(ushort value)
        {
            lock (m_locker)
            {
                Extend(Length + 2);
                m_buffer[m_position++] = (byte)value;
                m_buffer[m_position++] = (byte)(value >> 8);
                Length += 2;
            }
        }

        /// <summary>
        /// Example: with Length 4, writing 0x1234 at offset 10 calls Extend(12) and stores 34 at
        /// byte 10 and 12 at byte 11. Bytes 4 to 9 stay zero, and Length becomes 12.
        /// </summary>
        public void Write(ushort value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 2);
                m_buffer[offset] = (byte)value;
                m_buffer[offset + 1] = (byte)(value >> 8);

                if (Length < offset + 2)
                    Length = m_position = offset + 2;
            }
        }

        /// <summary>
        /// The shifts copy the two's-complement bits, so -2 is stored as FE FF.
        /// </summary>
        public void Write(short value)
        {
            lock (m_locker)
            {
                Extend(Length + 2);
                m_buffer[m_position++] = (byte)value;
                m_buffer[m_position++] = (byte)(value >> 8);
                Length += 2;
            }
        }

        public void Write(short value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 2);
                m_buffer[offset] = (byte)value;
                m_buffer[offset + 1] = (byte)(value >> 8);

                if (Length < offset + 2)
                    Length = m_position = offset + 2;
            }
        }

        /// <summary>
        /// Appends four bytes, shifting by 0, 8, 16 and 24 to take each byte in turn.
        /// </summary>
        public void Write(uint value)
        {
            lock (m_locker)
            {
                Extend(Length + 4);
                m_buffer[m_position++] = (byte)value;
                m_buffer[m_position++] = (byte)(value >> 8);
                m_buffer[m_position++] = (byte)(value >> 16);
                m_buffer[m_position++] = (byte)(value >> 24);
                Length += 4;
            }
        }

        public void Write(uint value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 4);
                m_buffer[offset] = (byte)value;
                m_buffer[offset + 1] = (byte)(value >> 8);
                m_buffer[offset + 2] = (byte)(value >> 16);
                m_buffer[offset + 3] = (byte)(value >> 24);

                if (Length < offset + 4)
                    Length = m_position = offset + 4;
            }
        }

        /// <summary>
        /// A negative value keeps its two's-complement bits, so -1 becomes FF FF FF FF.
        /// </summary>
        public void Write(int value)
        {
            lock (m_locker)
            {
                Extend(Length + 4);
                m_buffer[m_position++] = (byte)value;
                m_buffer[m_position++] = (byte)(value >> 8);
                m_buffer[m_position++] = (byte)(value >> 16);
                m_buffer[m_position++] = (byte)(value >> 24);
                Length += 4;
            }
        }

        /// <summary>
        /// Example: with Length 8, writing at offset 2 replaces bytes 2 to 5 and leaves Length at
        /// 8, because the end, 6, does not pass it.
        /// </summary>
        public void Write(int value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 4);
                m_buffer[offset] = (byte)value;
                m_buffer[offset + 1] = (byte)(value >> 8);
                m_buffer[offset + 2] = (byte)(value >> 16);
                m_buffer[offset + 3] = (byte)(value >> 24);

                if (Length < offset + 4)
                    Length = m_position = offset + 4;
            }
        }

        /// <summary>
        /// Appends eight bytes, shifting by steps of 8 from 0 to 56, lowest byte first.
        /// </summary>
        public void Write(ulong value)
        {
            lock (m_locker)
            {
                Extend(Length + 8);
                m_buffer[m_position++] = (byte)value;
                m_buffer[m_position++] = (byte)(value >> 8);
                m_buffer[m_position++] = (byte)(value >> 16);
                m_buffer[m_position++] = (byte)(value >> 24);
                m_buffer[m_position++] = (byte)(value >> 32);
                m_buffer[m_position++] = (byte)(value >> 40);
                m_buffer[m_position++] = (byte)(value >> 48);
                m_buffer[m_position++] = (byte)(value >> 56);
                Length += 8;
            }
        }

        public void Write(ulong value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 8);
                m_buffer[offset] = (byte)value;
                m_buffer[offset + 1] = (byte)(value >> 8);
                m_buffer[offset + 2] = (byte)(value >> 16);
                m_buffer[offset + 3] = (byte)(value >> 24);
                m_buffer[offset + 4] = (byte)(value >> 32);
                m_buffer[offset + 5] = (byte)(value >> 40);
                m_buffer[offset + 6] = (byte)(value >> 48);
                m_buffer[offset + 7] = (byte)(value >> 56);

                if (Length < offset + 8)
                    Length = m_position = offset + 8;
            }
        }

        /// <summary>
        /// Same eight-byte layout as the ulong form, using the value's two's-complement bits.
        /// </summary>
        public void Write(long value)
        {
            lock (m_locker)
            {
                Extend(Length + 8);
                m_buffer[m_position++] = (byte)value;
                m_buffer[m_position++] = (byte)(value >> 8);
                m_buffer[m_position++] = (byte)(value >> 16);
                m_buffer[m_position++] = (byte)(value >> 24);
                m_buffer[m_position++] = (byte)(value >> 32);
                m_buffer[m_position++] = (byte)(value >> 40);
                m_buffer[m_position++] = (byte)(value >> 48);
                m_buffer[m_position++] = (byte)(value >> 56);
                Length += 8;
            }
        }

        public void Write(long value, int offset)
        {
            lock (m_locker)
            {
                Extend(offset + 8);
                m_buffer[offset] = (byte)value;
                m_buffer[offset + 1] = (byte)(value >> 8);
                m_buffer[offset + 2] = (byte)(value >> 16);
                m_buffer[offset + 3] = (byte)(value >> 24);
                m_buffer[offset + 4] = (byte)(value >> 32);
                m_buffer[offset + 5] = (byte)(value >> 40);
                m_buffer[offset + 6] = (byte)(value >> 48);
                m_buffer[offset + 7] = (byte)(value >> 56);

                if (Length < offset + 8)
                    Length = m_position = offset + 8;
            }
        }

        /// <summary>
        /// Appends count bytes of srcArray, starting at srcOffset. Extend runs before the copy, so
        /// the destination always has room past the current end.
        /// </summary>
        public void Write(byte[] srcArray, int srcOffset, int count)
        {
            lock (m_locker)
            {
                Extend(Length + count);
                System.Buffer.BlockCopy(srcArray, srcOffset, m_buffer, m_position, count);
                m_position += count;
                Length += count;
            }
        }

        /// <summary>
        /// Returns a new array of exactly Length bytes. The spare capacity of the pooled array is
        /// left out, and later writes do not change the returned copy. Copying under the lock keeps
        /// it from catching a write partway through.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] ret;
            lock (m_locker)
            {
                ret = new byte[Length];
                System.Buffer.BlockCopy(m_buffer, 0, ret, 0, Length);
            }
            return ret;
        } 
    }
}
