using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Evtebex.CardReader
{
    public static class SerialDataConverter
    {
        /// <summary>
        /// Reads 1 to 8 bytes big-endian as an unsigned number, e.g. {0x01, 0x00} gives 256. The
        /// limit of 8 keeps the value within a ulong.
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
            ulong num = 0UL;
            for (int i = 0; i < data.Length; i++)
            {
                num = (num << 8 | data[i]);
            }
            string text = num.ToString(CultureInfo.InvariantCulture);
            // digits only pads; a longer number is returned whole, never cut down.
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
        /// Accepts hex pairs written together or split by single spaces, dashes or commas. "0A-1B"
        /// and "0A1B" both give {0x0A, 0x1B}, while "A", "0A--1B" and "0A-" fail. On failure bytes
        /// is an empty array, never null.
        /// </summary>
        public static bool TryHexToBytes(string hex, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            if (hex == null)
            {
                return false;
            }
            List<byte> list = new List<byte>();
            bool flag = false;
            int num = 0;
            for (int i = 0; i < hex.Length; i++)
            {
                char c = hex[i];
                if (IsHexDigit(c))
                {
                    // Starts a new pair when two digits have been read with no separator in
                    // between, so runs such as "0A1B" are allowed.
                    if (num == 2)
                    {
                        num = 0;
                    }
                    list.Add((byte)ToHexValue(c));
                    num++;
                    if (num > 2)
                    {
                        return false;
                    }
                    flag = false;
                }
                else if (c == ' ' || c == '-' || c == ',')
                {
                    // A separator is only allowed right after a full pair and never twice in a
                    // row.
                    if (num != 2 || flag)
                    {
                        return false;
                    }
                    flag = true;
                    num = 0;
                }
                else
                {
                    return false;
                }
            }
            // Needs at least one digit, no separator at the end, and a complete final pair; the
            // list count is then even.
            if (list.Count == 0 || flag || num != 2)
            {
                return false;
            }
            bytes = new byte[list.Count / 2];
            for (int j = 0; j < bytes.Length; j++)
            {
                bytes[j] = (byte)(list[j * 2] << 4 | list[j * 2 + 1]);
            }
            return true;
        }

        public static string BytesToHex(byte[] data, string separator = " ")
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            string text = separator ?? string.Empty;
            // Sized ahead from the byte count so the builder does not grow.
            StringBuilder stringBuilder = new StringBuilder(data.Length * (2 + text.Length));
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(text);
                }
                stringBuilder.Append(data[i].ToString("X2"));
            }
            return stringBuilder.ToString();
        }

        private static bool IsHexDigit(char b)
        {
            return (b >= '0' && b <= '9') || (b >= 'A' && b <= 'F') || (b >= 'a' && b <= 'f');
        }

        private static int ToHexValue(char b)
        {
            if (b >= '0' && b <= '9')
            {
                return b - '0';
            }
            if (b >= 'A' && b <= 'F')
            {
                return b - 'A' + 10;
            }
            return b - 'a' + 10;
        }
    }
}
