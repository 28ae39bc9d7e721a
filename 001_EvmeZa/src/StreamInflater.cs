/*
 * Decodes a compressed stream made of stored, fixed-code and dynamic-code blocks, and writes the
 * plain bytes to an output stream. Decompress pulls fixed-size chunks from an Inflater until it
 * returns 0. The Inflater keeps its block and match state between ReadInto calls, so a block or a
 * back-reference can span many calls. BitReader serves bits least-significant first from the
 * input. OutputWindow keeps a ring of recent output that length/distance matches copy from.
 */
using System;
using System.IO;

internal sealed class StreamInflater
{
    /// <summary>
    /// Reads to the end of the compressed data. The caller owns both streams, and neither is closed
    /// or flushed here.
    /// </summary>
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        Inflater inflater = new Inflater(input);
        while (true)
        {
            // A return of 0 only happens once the final block is done, so it ends the loop. The
            // exceptions from Inflater and BitReader on bad or short input pass through uncaught.
            int read = inflater.ReadInto(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            output.Write(buffer, 0, read);
        }
    }

    public sealed class Inflater
    {
        /// <summary>
        /// Block type codes, compared with the 3-bit value read after the final-block flag.
        /// </summary>
        private const int StoredBlock = 6;
        private const int FixedBlock = 1;
        private const int DynamicBlock = 4;
        /// <summary>
        /// A stored block's 16-bit length field is XORed with this to get its byte count.
        /// </summary>
        private const int StoredLengthMask = 60757;
        private const int EndOfBlock = 256;
        private const int LastLengthSymbol = 285;

        private readonly BitReader reader;
        private readonly OutputWindow window = new OutputWindow(32769);
        /// <summary>
        /// Code trees for the current block: Head decodes literal/length symbols and Tail decodes
        /// distance symbols. It is null for stored blocks.
        /// </summary>
        private NodePair trees;
        private bool isFinalBlock;
        /// <summary>
        /// The rest of this state lasts across ReadInto calls. storedRemaining is the bytes left in
        /// a stored block, and matchLength is how much of a match a full buffer cut off.
        /// </summary>
        private int storedRemaining;
        private bool finished;
        private int matchLength;
        private bool blockEnded;
        /// <summary>
        /// -1 means no block is open, so the next ReadInto must read a header first.
        /// </summary>
        private int blockType = -1;
        private int matchDistance = -1;

        public Inflater(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Fills up to count bytes and returns how many it wrote. The result is below count only
        /// once the final block has ended. Reading the next header is delayed until the current
        /// block returns 0 bytes.
        /// </summary>
        public int ReadInto(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
            {
                return 0;
            }

            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !finished)
                {
                    // Reading a header returns false only when the block just ended was flagged
                    // final. That marks the stream finished, and later calls return 0 at once.
                    finished = !ReadBlockHeader();
                }

                if (finished)
                {
                    break;
                }

                int read = ReadBlock(buffer, offset + total, count - total);
                if (read <= 0)
                {
                    // The block gave nothing, so it is done. Clearing blockType makes the next
                    // loop pass read a new header.
                    blockType = -1;
                }
                else
                {
                    total += read;
                }
            }
            return total;
        }

        /// <summary>
        /// Decodes and throws away count bytes. Returns true if all were skipped, or false if the
        /// data ended first.
        /// </summary>
        public bool SkipOutput(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = ReadInto(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }

        /// <summary>
        /// Decodes and throws away everything up to the end of the final block.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (ReadInto(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Reads the final flag and block type, then sets up state for that type. Any other type
        /// value throws InvalidDataException.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (isFinalBlock)
            {
                return false;
            }

            isFinalBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);

            if (blockType == StoredBlock)
            {
                // Stored data starts on a byte boundary, so any bits left in the partly read byte
                // are dropped before the length.
                reader.AlignToByte();
                storedRemaining = reader.ReadBits(16) ^ StoredLengthMask;
                trees = null;
                blockEnded = true;
            }
            else if (blockType == FixedBlock)
            {
                storedRemaining = 0;
                trees = DeflateTables.FixedTrees;
                blockEnded = false;
            }
            else if (blockType == DynamicBlock)
            {
                ReadDynamicTrees(reader, out CodeEntry[] literalCodes, out CodeEntry[] distanceCodes);
                storedRemaining = 0;
                trees = DeflateTables.BuildTrees(literalCodes, distanceCodes);
                blockEnded = false;
            }
            else
            {
                throw new InvalidDataException("Unknown block type.");
            }
            return true;
        }

        /// <summary>
        /// Returns 0 when the current block has nothing left. For a stored block that is when
        /// storedRemaining is 0. For coded blocks it is when the end-of-block symbol was seen
        /// before any byte was written.
        /// </summary>
        private int ReadBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;

            if (blockType == StoredBlock)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    reader.ReadBytes(buffer, offset, length);
                    // Stored bytes also go into the window, so a later coded block's matches can
                    // reach back into them.
                    window.WriteBytes(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockEnded)
            {
                if (matchLength > 0)
                {
                    // Finish a match that the previous call's buffer had no room for before
                    // decoding new symbols.
                    CopyMatch(buffer, ref offset, ref count);
                }

                if (count > 0)
                {
                    do
                    {
                        int symbol = DecodeSymbol(reader, trees.Head);
                        blockEnded = symbol == EndOfBlock;
                        if (blockEnded)
                        {
                            break;
                        }

                        // Symbols below 256 are literal bytes. 256 ends the block, and 257 up to
                        // LastLengthSymbol start a match.
                        if (symbol < EndOfBlock)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count--;
                            continue;
                        }

                        if (symbol <= LastLengthSymbol)
                        {
                            int length = ReadLength(reader, symbol);
                            int distance = ReadDistance(reader, trees.Tail);
                            // The distance has to fit in the window's history. For example, with
                            // windowSize 32769, a distance of 32769 or more throws.
                            if (distance <= 0 || distance >= window.windowSize)
                            {
                                throw new InvalidDataException("Invalid match distance.");
                            }
                            matchDistance = distance;
                            matchLength = length;
                            CopyMatch(buffer, ref offset, ref count);
                        }
                    } while (count > 0);
                }
            }

            return offset - start;
        }

        /// <summary>
        /// Copies up to count bytes of the pending match into buffer and the window, and moves
        /// offset and count along. If the match is longer than count, the rest stays in
        /// matchLength. At most matchDistance bytes are read back, because a match may overlap
        /// bytes it is producing. Those bytes repeat with period matchDistance, so the same chunk
        /// is copied again. For example, distance 2 over "ab" with length 7 gives "ab","ab","ab",
        /// then "a", which is "abababa".
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(matchLength, count);
            byte[] recent = window.ReadRecent(matchDistance, Math.Min(length, matchDistance));
            matchLength -= length;
            count -= length;

            while (length > recent.Length)
            {
                Array.Copy(recent, 0, buffer, offset, recent.Length);
                offset += recent.Length;
                length -= recent.Length;
                window.WriteBytes(recent, 0, recent.Length);
            }

            Array.Copy(recent, 0, buffer, offset, length);
            offset += length;
            window.WriteBytes(recent, 0, length);
        }

        /// <summary>
        /// Walks the tree one bit at a time: 1 goes Right and 0 goes Left. It stops at a node whose
        /// IsRed flag is set, and that node's Key is the symbol. Running off the tree into null
        /// means the bits match no code.
        /// </summary>
        private static int DecodeSymbol(BitReader bits, TreeNode node)
        {
            while (node != null && !node.IsRed)
            {
                node = bits.ReadBits(1) > 0 ? node.Right : node.Left;
            }
            if (node == null)
            {
                throw new InvalidDataException("Invalid code.");
            }
            return node.Key;
        }

        /// <summary>
        /// The length is the table base for the symbol plus the number read from that many extra
        /// bits.
        /// </summary>
        private static int ReadLength(BitReader bits, int symbol)
        {
            DeflateTables.GetLengthBase(symbol, out int baseLength, out int extraBits);
            if (extraBits > 0)
            {
                return baseLength + bits.ReadBits(extraBits);
            }
            return baseLength;
        }

        private static int ReadDistance(BitReader bits, TreeNode tree)
        {
            int symbol = DecodeSymbol(bits, tree);
            // A distance symbol outside either table's range is rejected before indexing.
            if (symbol < 0 || symbol >= DeflateTables.DistanceBase.Length || symbol >= DeflateTables.DistanceExtraBits.Length)
            {
                throw new InvalidDataException("Invalid distance code.");
            }
            int baseDistance = DeflateTables.DistanceBase[symbol];
            int extraBits = DeflateTables.DistanceExtraBits[symbol];
            if (extraBits <= 0)
            {
                return baseDistance;
            }
            int extra = bits.ReadBits(extraBits);
            return baseDistance + extra;
        }

        /// <summary>
        /// Reads a dynamic block's header. It gets the literal/length count (257 to 288), the
        /// distance count (1 to 32) and the code-length code count (4 to 19). It reads 3-bit
        /// lengths for the code-length alphabet in CodeLengthOrder, then uses that tree to decode
        /// the main code lengths.
        /// </summary>
        private void ReadDynamicTrees(BitReader bits, out CodeEntry[] literalCodes, out CodeEntry[] distanceCodes)
        {
            int literalCount = bits.ReadBits(5) + 257;
            int distanceCount = bits.ReadBits(5) + 1;
            int codeLengthCount = bits.ReadBits(4) + 4;
            int[] order = DeflateTables.CodeLengthOrder;
            int[] codeLengths = new int[19];

            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = bits.ReadBits(3);
            }

            TreeNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.CreateCodes(codeLengths));
            // Both alphabets' lengths come from one run, so a repeat can cross from the last
            // literal length into the distance lengths.
            int[] lengths = ReadCodeLengths(bits, codeLengthTree, literalCount + distanceCount);

            literalCodes = new CodeEntry[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalCodes[i].Length = lengths[i];
            }
            // CodeEntry is filled in place through the array element, so AssignCodes gets the
            // lengths set above.
            DeflateTables.AssignCodes(literalCodes);

            distanceCodes = new CodeEntry[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].Length = lengths[i + literalCount];
            }
            DeflateTables.AssignCodes(distanceCodes);
        }

        /// <summary>
        /// Symbols 0 to 15 are literal lengths. 16 repeats the previous length 3 to 6 times. 17 and
        /// 18 give runs of 3 to 10 and 11 to 138 zeros. A run that goes past count throws.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader bits, TreeNode tree, int count)
        {
            int[] lengths = new int[count];

            for (int index = 0; index < count; index++)
            {
                int symbol = DecodeSymbol(bits, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = bits.ReadBits(2) + 3;
                    if (index == 0 || index + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    for (int k = 0; k < repeat; k++)
                    {
                        lengths[index + k] = lengths[index - 1];
                    }
                    // The for loop adds the last 1, so index ends just after the run.
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int repeat = bits.ReadBits(3) + 3;
                    if (index + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    // No writes are needed: new int arrays start at zero, so skipping the run
                    // leaves zeros.
                    index += repeat - 1;
                }
                else if (symbol == 18)
                {
                    int repeat = bits.ReadBits(7) + 11;
                    if (index + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    index += repeat - 1;
                }
            }

            return lengths;
        }
    }

    private sealed class BitReader
    {
        private readonly Stream stream;
        private uint bitBuffer;
        private int bitsUsed;
        private int bitsLoaded;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        /// <summary>
        /// Returns count bits taken from the low end of the buffer, low bits first. It loads only
        /// as many whole bytes as it needs. So after each call fewer than 8 unread bits stay
        /// buffered, which is why AlignToByte can throw them away. At end of stream ReadByte
        /// returns -1, and the checked cast to uint throws OverflowException.
        /// </summary>
        internal int ReadBits(int count)
        {
            for (int needed = count - (bitsLoaded - bitsUsed); needed > 0; needed -= 8)
            {
                bitBuffer |= checked((uint)stream.ReadByte()) << bitsLoaded;
                bitsLoaded += 8;
            }

            int value = (int)(bitBuffer >> bitsUsed) & ((1 << count) - 1);
            bitsUsed += count;

            if (bitsLoaded == bitsUsed)
            {
                bitsLoaded = bitsUsed = 0;
                bitBuffer = 0u;
                return value;
            }

            // Shifting out used bits keeps the live bits at the bottom. This stops bitsLoaded from
            // growing past what the 32-bit buffer holds.
            if (bitsUsed >= 8)
            {
                bitBuffer >>= bitsUsed;
                bitsLoaded -= bitsUsed;
                bitsUsed = 0;
            }
            return value;
        }

        internal void AlignToByte()
        {
            bitsLoaded = bitsUsed = 0;
            bitBuffer = 0u;
        }

        /// <summary>
        /// Reads straight from the stream. Callers must first align, so no buffered bits are
        /// skipped.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            stream.Read(buffer, offset, count);
        }
    }

    private sealed class OutputWindow
    {
        private readonly byte[] buffer;
        private int position;
        /// <summary>
        /// Also the limit on match distance that ReadBlock checks.
        /// </summary>
        internal int windowSize;

        internal OutputWindow(int size)
        {
            windowSize = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[position++] = value;
            if (position >= windowSize)
            {
                position = 0;
            }
        }

        /// <summary>
        /// Copies into the ring and wraps position. A run at least as long as the window keeps only
        /// its last windowSize bytes, which then fill the ring from 0.
        /// </summary>
        internal void WriteBytes(byte[] data, int offset, int count)
        {
            if (count >= windowSize)
            {
                Array.Copy(data, offset + count - windowSize, buffer, 0, windowSize);
                position = 0;
                return;
            }

            if (position + count > windowSize)
            {
                int first = windowSize - position;
                int rest = position + count - windowSize;
                Array.Copy(data, offset, buffer, position, first);
                Array.Copy(data, offset + first, buffer, 0, rest);
                position = rest;
                return;
            }

            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == windowSize)
            {
                position = 0;
            }
        }

        /// <summary>
        /// Returns length bytes starting distance bytes back from the write position. Callers pass
        /// a length no more than distance, so when position &gt;= distance the bytes are in one
        /// piece. If not, the start wraps to the ring's end. For example, with position 5, distance
        /// 10 and length 8: back is 5, so 5 bytes come from windowSize-5 and 3 from index 0.
        /// </summary>
        internal byte[] ReadRecent(int distance, int length)
        {
            byte[] result = new byte[length];

            if (position >= distance)
            {
                Array.Copy(buffer, position - distance, result, 0, length);
                return result;
            }

            int back = distance - position;
            if (back >= length)
            {
                Array.Copy(buffer, windowSize - back, result, 0, length);
            }
            else
            {
                Array.Copy(buffer, windowSize - back, result, 0, back);
                Array.Copy(buffer, 0, result, back, length - back);
            }
            return result;
        }
    }
}
