/*
 * Checks ConversionRules' byte layouts. Numbers are written most significant byte first and are
 * read back from any offset. A short string is one length byte followed by its characters, and
 * reading it moves the offset past both.
 */
using Xunit;

namespace BillingVerification.Tests
{
    public class ConversionRulesTests
    {
        [Fact]
        public void NumbersGoToBigEndianBytesAndBackAtAnOffset()
        {
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, ConversionRules.LongToBytes(0x0102030405060708));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ConversionRules.IntToBytes(0x01020304));
            Assert.Equal(new byte[] { 1, 2 }, ConversionRules.ShortToBytes(0x0102));

            // 15 bytes: one byte of padding, then 8 for the long, 4 for the int and 2 for the
            // short; the negative values check that the sign survives the round trip.
            byte[] buffer = new byte[15];
            ConversionRules.LongToBytes(-2).CopyTo(buffer, 1);
            ConversionRules.IntToBytes(-3).CopyTo(buffer, 9);
            ConversionRules.ShortToBytes(-4).CopyTo(buffer, 13);

            Assert.Equal(-2L, ConversionRules.GetLongFromBytes(buffer, 1));
            Assert.Equal(-3, ConversionRules.GetIntFromBytes(buffer, 9));
            Assert.Equal((short)-4, ConversionRules.GetShortFromBytes(buffer, 13));
        }

        [Fact]
        public void ShortStringIsReadAfterItsLengthAndMovesTheOffset()
        {
            byte[] data = { 3, (byte)'a', (byte)'b', (byte)'c', 2, (byte)'h', (byte)'i' };
            int offset = 0;

            // One length byte and three characters move the offset from 0 to 4; the next read
            // gives 4 + 1 + 2 = 7.
            Assert.Equal("abc", ConversionRules.GetShortStringFromBytes(data, ref offset));
            Assert.Equal(4, offset);
            Assert.Equal("hi", ConversionRules.GetShortStringFromBytes(data, ref offset));
            Assert.Equal(7, offset);
        }
    }
}
