/*
 * Calls FuncLib's public methods with small fixed inputs and compares the results. The groups are
 * the search, BCD, LRC and padding calls used on a response, the BCD, hex and ASCII conversions,
 * the amount, count and date formatters, the masked PAN check and the base-36 TID encoding.
 */
using System.Text;
using Xunit;

namespace dotNET_ECRLIB.Tests
{
    // FuncLib's public calls: those that Start_Send reads a response with, and the conversions and formatters.
    public class FuncLibRules
    {
        static readonly FuncLib fn = new FuncLib();

        static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        [Fact]
        public void StartSendsReadingCalls_FindTheResponseAndCheckIt()
        {
            byte[] buf = Bytes("\x06\x02\x80" + "1RSP0090" + "RSPQ");
            // "RSP" first starts at index 4, after three single bytes and '1'; a missing text
            // gives -1, and GetStringCount finds the second "RSP" at the end too.
            Assert.Equal(4, fn.StrLnChar_str2(buf, 0, "RSP", 3, buf.Length));
            Assert.Equal(-1, fn.StrLnChar_str2(buf, 0, "MSG", 3, buf.Length));
            Assert.Equal(2, fn.GetStringCount(buf, 0, "RSP", 3, buf.Length));
            Assert.Equal(90, fn.Bcd2Bin_Word2(0x0090));
            // Each hex nibble is read as one decimal digit: 0x1234 gives 1234.
            Assert.Equal(1234, fn.Bcd2Bin_Word2(0x1234));
            // Taken from index 1 over 2 bytes: 0x0B ^ 0x03 = 0x08, the last byte of the
            // check-device command.
            Assert.Equal(0x08, fn.CalcLRC(new byte[] { 0x02, 0x0B, 0x03, 0x08 }, 1, 2));

            byte[] padded;
            // The expected "0000000042" shows that the 0 bytes after "42" are not counted as
            // digits.
            fn.PadLeftZeroes(Bytes("42\0\0"), 10, out padded);
            Assert.Equal("0000000042", Encoding.ASCII.GetString(padded));
        }

        [Fact]
        public void Conversions_BetweenBcdHexAndAscii()
        {
            byte[] hex = new byte[2];
            // Two characters go into each byte in either case, "1a2B" giving 0x1A 0x2B; BfAscii
            // unpacks them in upper case.
            fn.AscHex(hex, Bytes("1a2B"), 0, 0, 4);
            Assert.Equal(new byte[] { 0x1A, 0x2B }, hex);
            byte[] ascii = new byte[4];
            fn.BfAscii(ascii, hex, 0, 0, 2);
            Assert.Equal("1A2B", Encoding.ASCII.GetString(ascii));
            Assert.Equal("1A2B", fn.HexToAscString2(hex, 2));
            Assert.Equal(0x42, fn.BinBcdB(42));
            Assert.Equal(0x1234, fn.BinBcdW(1234));
            Assert.Equal(0x0987, fn.BinBcdW(987));
            Assert.Equal(0x1500, fn.BinBcdW(1500));
            byte[] sum = new byte[2];
            // The two BCD amounts may differ in length: 1250 + 75 = 1325, written as 0x13 0x25,
            // with 0 returned.
            Assert.Equal(0, fn.AddAmt(new byte[] { 0x12, 0x50 }, new byte[] { 0x75 }, 0, 0, 2, 1, sum, 0));
            Assert.Equal(new byte[] { 0x13, 0x25 }, sum);
        }

        [Fact]
        public void Formatters_ForAmountsCountsAndDates()
        {
            // The last two digits go after the point and leading zeros are dropped, so "5" gives
            // "0.05"; a dot or any other non-digit gives NOT NUMBER.
            Assert.Equal("12.50", fn.FormatAmount("000000001250"));
            Assert.Equal("0.60", fn.FormatAmount("60"));
            Assert.Equal("0.05", fn.FormatAmount("5"));
            Assert.Equal("0.00", fn.FormatAmount("000"));
            Assert.Equal("NOT NUMBER", fn.FormatAmount("12.50"));
            Assert.Equal("10", fn.FormatCount("000000000000010"));
            Assert.Equal("0", fn.FormatCount("000"));
            Assert.Equal("NOT NUMBER", fn.FormatCount("1O"));
            Assert.Equal("2026-12-10  19:07:05", fn.ToYYYY_MM_DD_hh_mm_ss("20261210190705"));
        }

        [Fact]
        public void CheckPanMask_NamesWhatIsWrongWithAMaskedPan()
        {
            // An 11-character PAN gives -1 and a 20-character one -2; a non-digit in the first six
            // gives -3, one in the last four -4, and a digit in the starred middle -5.
            Assert.Equal(1, fn.CheckPanMask(Bytes("588845******1234"), 16));
            Assert.Equal(-1, fn.CheckPanMask(Bytes("58884512345"), 11));
            Assert.Equal(-2, fn.CheckPanMask(Bytes("588845**********1234"), 20));
            Assert.Equal(-3, fn.CheckPanMask(Bytes("58884X******1234"), 16));
            Assert.Equal(-4, fn.CheckPanMask(Bytes("588845******12X4"), 16));
            Assert.Equal(-5, fn.CheckPanMask(Bytes("5888451*****1234"), 16));
        }

        [Fact]
        public void Base36_TidFromSerNoTakesTheLast12Digits_AndDecodesBack()
        {
            Assert.Equal("3FCOLX0C", fn.GetBase36TidFromSerNo("123456789012"));
            // Only the last 12 digits count, so a 99 prefix changes nothing; 11 digits or a letter
            // give "".
            Assert.Equal("3FCOLX0C", fn.GetBase36TidFromSerNo("99123456789012"));
            Assert.Equal("", fn.GetBase36TidFromSerNo("12345678901"));
            Assert.Equal("", fn.GetBase36TidFromSerNo("12345678901A"));
            // C is 12 and O is 24 in base 36: 12 * 36 + 24 = 456, returned one digit per byte.
            Assert.Equal(new byte[] { 4, 5, 6 }, fn.GetActNoFromBase36No(Bytes("CO")));
        }
    }
}
