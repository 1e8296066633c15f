/*
 * Checks SerialDataConverter's hex parsing and formatting, and its reading of bytes as an unsigned
 * big-endian decimal.
 */
using System;
using Evtebex.CardReader;
using Xunit;

namespace Evtebex.CardReader.Tests
{
    public class SerialDataConverterTests
    {
        [Fact]
        public void HexTextIsAcceptedAndRefusedAsDocumented()
        {
            // Pairs may be joined directly or split by a single dash, space or comma, in either
            // letter case.
            foreach (var text in new[] { "0A1B", "0A-1B", "0a 1b", "0A,1B" })
            {
                Assert.True(SerialDataConverter.TryHexToBytes(text, out var bytes), text);
                Assert.Equal(new byte[] { 0x0A, 0x1B }, bytes);
            }
            // Refused: null, empty, an odd digit count, a doubled separator, a leading or trailing
            // separator, and a non-hex digit.
            foreach (var text in new[] { null, "", "A", "0A--1B", "0A-", "-0A", "0G" })
            {
                Assert.False(SerialDataConverter.TryHexToBytes(text, out var bytes), text);
                // On failure the out array is empty, not null.
                Assert.Empty(bytes);
            }
            // The throwing form raises FormatException for text that the Try form refuses.
            Assert.Throws<FormatException>(() => SerialDataConverter.HexToBytes("0A-"));
            Assert.Equal("Hi", SerialDataConverter.HexToString("48 69"));
        }

        [Fact]
        public void BytesReadBigEndianAsPaddedDecimal()
        {
            // 0x0100 is 256; with no width given there is no padding.
            Assert.Equal("256", SerialDataConverter.BytesToDecimalString(new byte[] { 0x01, 0x00 }));
            Assert.Equal("0000012345", SerialDataConverter.BytesToDecimalString(new byte[] { 0x00, 0x00, 0x30, 0x39 }, 10));
            // A width narrower than the number does not cut digits.
            Assert.Equal("4294967295", SerialDataConverter.BytesToDecimalString(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 3));
            Assert.Equal(ulong.MaxValue.ToString(), SerialDataConverter.BytesToDecimalString(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }));
            // More than eight bytes could overflow a ulong, and no bytes gives no number, so both
            // are refused.
            Assert.Throws<ArgumentException>(() => SerialDataConverter.BytesToDecimalString(new byte[9]));
            Assert.Throws<ArgumentException>(() => SerialDataConverter.BytesToDecimalString(new byte[0]));
        }

        [Fact]
        public void BytesFormatAsUpperCaseHexWithSeparator()
        {
            var data = new byte[] { 0x0A, 0xFF, 0x00 };
            Assert.Equal("0A FF 00", SerialDataConverter.BytesToHex(data));
            Assert.Equal("0A-FF-00", SerialDataConverter.BytesToHex(data, "-"));
            // Space is the default separator, and null puts none between bytes.
            Assert.Equal("0AFF00", SerialDataConverter.BytesToHex(data, null));
        }
    }
}
