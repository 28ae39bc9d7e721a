/*
 * Formats bytes as a hex dump in 16-byte rows. Each row holds a ten-digit zero-padded decimal
 * offset, the hex of each byte, and a character column where control bytes show as dots. A short
 * final row is padded with blanks in the hex column and dots in the character column.
 */
using System;
using System.Text;

namespace Dallevo.Core.Networking.SilkroadSecurityAPI
{
    public class SSAUtility
    {
        public static string HexDump(byte[] buffer)
        {
            return HexDump(buffer, 0, buffer.Length);
        }

        public static string HexDump(byte[] buffer, int offset, int count)
        {
            StringBuilder sbHex = new StringBuilder();
            StringBuilder sbChar = new StringBuilder();

            int paddedCount = count;
            if (paddedCount % 16 != 0)
            {
                // For example, count 20: 20 % 16 is 4, so 12 is added, giving 32 and two rows.
                paddedCount += (16 - (paddedCount % 16));
            }

            // The loop runs one step past the padded count so the final row's character column is
            // flushed at i == paddedCount.
            for (int i = 0; i <= paddedCount; ++i)
            {
                if (i % 16 == 0)
                {
                    if (i > 0)
                    {
                        sbHex.AppendFormat("  {0}{1}", sbChar.ToString(), Environment.NewLine);
                        sbChar.Clear();
                    }

                    if (i != paddedCount)
                    {
                        // The offset counts from the start of the dumped range, not the start of
                        // the array, so the second row reads 0000000016.
                        sbHex.AppendFormat("{0:d10}   ", i);
                    }
                }

                if (i < count)
                {
                    sbHex.AppendFormat("{0:X2} ", buffer[offset + i]);
                    // Each byte is cast directly to a char. Values 0x00–0x1F and 0x7F–0x9F are
                    // control characters and print as dots.
                    if (!char.IsControl((char)buffer[offset + i]))
                    {
                        sbChar.AppendFormat("{0}", (char)buffer[offset + i]);
                    }
                    else
                    {
                        sbChar.Append(".");
                    }
                }
                else
                {
                    sbHex.Append("   ");
                    sbChar.Append(".");
                }
            }

            // With count 0, paddedCount stays 0. The single pass appends only three blanks, so the
            // result is "   ".
            return sbHex.ToString();
        }
    }
}
