/*
 * Stateless helpers that convert between bytes and decimal, hex or encoded text for serial
 * traffic. Hex parsing lives in the non-throwing TryHexToBytes, which HexToBytes, HexToString and
 * the device's send helpers build on. For non-empty data, BytesToHex produces text that
 * TryHexToBytes accepts back when the separator is empty, a space, a hyphen or a comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Evtebex.CardReader
{
    public static class SerialDataConverter
    {
        /// <summary>
        /// Reads up to eight bytes as one big-endian unsigned number and pads it with zeros to at
        /// least digits characters; for {0x01, 0x02} and digits 10 the value is 258 and the result
        /// is "0000000258". A longer number is returned unpadded and is never truncated.
        /// </summary>
        public static string BytesToDecimalString(byte[] data, int digits = 0)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length == 0)
            {
                throw new ArgumentException("data 不能为空。", "data");
            }
            if (data.Length > 8)
            {
                throw new ArgumentException("data 最多支持 8 个字节。", "data");
            }
            // Each step shifts the earlier bytes up by one byte, so the first array element ends
            // up most significant; the eight-byte limit keeps the result within a ulong.
            ulong value = 0UL;
            for (int i = 0; i < data.Length; i++)
            {
                value = value << 8 | data[i];
            }
            string text = value.ToString(CultureInfo.InvariantCulture);
            if (digits <= text.Length)
            {
                return text;
            }
            return text.PadLeft(digits, '0');
        }

        public static byte[] StringToBytes(string text, Encoding encoding = null)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            // A null encoding falls back to UTF-8.
            return (encoding ?? Encoding.UTF8).GetBytes(text);
        }

        public static byte[] HexToBytes(string hex)
        {
            byte[] result;
            if (!TryHexToBytes(hex, out result))
            {
                throw new FormatException("Hex 文本格式无效。");
            }
            return result;
        }

        public static string HexToString(string hex, Encoding encoding = null)
        {
            return (encoding ?? Encoding.UTF8).GetString(HexToBytes(hex));
        }

        /// <summary>
        /// Accepts two-digit pairs in either letter case, written together or split by single
        /// spaces, hyphens or commas; "0a-FF", "0AFF" and "0A FF" all give {0x0A, 0xFF}, while
        /// "ABC", " AB", "AB  CD" and "AB," fail. On failure bytes is an empty array, never null.
        /// </summary>
        public static bool TryHexToBytes(string hex, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            if (hex == null)
            {
                return false;
            }
            List<byte> nibbles = new List<byte>();
            bool afterSeparator = false;
            int digitsInPair = 0;
            for (int i = 0; i < hex.Length; i++)
            {
                char c = hex[i];
                if (IsHexDigit(c))
                {
                    // A third digit in a row starts a new pair, which is what lets pairs be
                    // written without separators.
                    if (digitsInPair == 2)
                    {
                        digitsInPair = 0;
                    }
                    nibbles.Add((byte)ToHexValue(c));
                    digitsInPair++;
                    if (digitsInPair > 2)
                    {
                        return false;
                    }
                    afterSeparator = false;
                }
                else if (c == ' ' || c == '-' || c == ',')
                {
                    // A separator is valid only right after a complete pair, and never twice in a
                    // row.
                    if (digitsInPair != 2 || afterSeparator)
                    {
                        return false;
                    }
                    afterSeparator = true;
                    digitsInPair = 0;
                }
                else
                {
                    return false;
                }
            }
            // Needs at least one digit, no separator at the end, and a complete final pair; the
            // nibble count is then even.
            if (nibbles.Count == 0 || afterSeparator || digitsInPair != 2)
            {
                return false;
            }
            bytes = new byte[nibbles.Count / 2];
            for (int j = 0; j < bytes.Length; j++)
            {
                // Joins each pair of nibbles, the first as the high half and the second as the low
                // half.
                bytes[j] = (byte)(nibbles[j * 2] << 4 | nibbles[j * 2 + 1]);
            }
            return true;
        }

        /// <summary>
        /// Writes every byte as two uppercase hex digits joined by separator; {0x0A, 0xFF} gives
        /// "0A FF" by default and "0AFF" when the separator is null.
        /// </summary>
        public static string BytesToHex(byte[] data, string separator = " ")
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            string separatorText = separator ?? string.Empty;
            StringBuilder stringBuilder = new StringBuilder(data.Length * (2 + separatorText.Length));
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(separatorText);
                }
                stringBuilder.Append(data[i].ToString("X2"));
            }
            return stringBuilder.ToString();
        }

        private static bool IsHexDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        private static int ToHexValue(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }
            // Reached only for 'a' to 'f', because callers check IsHexDigit first.
            return c - 'a' + 10;
        }
    }
}
