/*
 * Calls BuildReqMsg and ExtractResponse of the native A90DllNative library directly through Cdecl
 * P/Invoke, passing fields as 0-terminated ASCII. Frame builds the expected STX, body, ETX and LRC
 * bytes with FuncLib's CalcLRC. Data is the 90-character DATA of a response whose first 25
 * characters hold ECR no 1, receipt 1234 and amount 1250 as padded fields. The build tests compare
 * the whole request frame or a refusal code. The extract tests feed response frames, alone or
 * after a mirror frame, and expect the DATA length or 0.
 */
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace dotNET_ECRLIB.Tests
{
    // A90DllNative's rules for the request frame and the response, called as ECRLIB.cs calls them.
    public class NativeRules
    {
        [DllImport("A90DllNative.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int BuildReqMsg(byte[] Txn, byte[] Msg, byte[] Rcpt, byte[] S1, byte[] A1, byte[] A2, byte[] A3, byte[] A4, byte[] A5, int log, byte[] arr, int ecrConst, byte[] CustomData, int CustomDataLn);
        [DllImport("A90DllNative.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ExtractResponse(byte[] InBuf, int inLen, byte[] outBfr, int ecrType, byte[] ECR_No, byte[] ECR_Recpt_No, byte[] Trans_Amt, int verifyEcrNo, byte[] Msg_ID, int log);

        static readonly FuncLib fn = new FuncLib();
        const string Data = "0010000001234000000001250000588845******1234    2912MADA      1234561210120000000000000001";

        static byte[] Field(string text)
        {
            return Encoding.ASCII.GetBytes(text + "\0");
        }

        // STX body ETX LRC
        static byte[] Frame(string body)
        {
            // Latin1 keeps "\x80" as the single byte 0x80; the LRC covers the body and ETX but not
            // STX.
            byte[] frame = Encoding.Latin1.GetBytes("\x02" + body + "\x03" + "L");
            frame[frame.Length - 1] = fn.CalcLRC(frame, 1, frame.Length - 2);
            return frame;
        }

        static int Build(string msgId, string ecrNo, string receipt, string amount, byte[] arr)
        {
            return BuildReqMsg(Field(msgId), Field(ecrNo), Field(receipt), Field(amount), Field("E"), null, Field(""), null, Field("BR7"), 1, arr, 32817, Field("XY"), 2);
        }

        static int Extract(byte[] inBuf, string receipt, int verifyEcrNo, byte[] outBfr)
        {
            return ExtractResponse(inBuf, inBuf.Length, outBfr, 7, Field("1"), Field(receipt), Field("1250"), verifyEcrNo, Field("PUR"), 1);
        }

        [Fact]
        public void BuildReqMsg_FramesThePaddedFieldsWithTheirLengthAndLrc()
        {
            byte[] arr = new byte[4096];
            int ln = Build("PUR", "1", "1234", "1250", arr);
            // 0037 counts 25 padded characters, then FS E FS FS FS FS, then BR7 FS, then XY: 25 +
            // 6 + 4 + 2; a null and an empty field give the same empty slot.
            byte[] expected = Frame("\x80" + "1PUR0037" + "001" + "0000001234" + "000000001250" + "\x1C" + "E\x1C\x1C\x1C\x1C" + "BR7\x1C" + "XY");
            Assert.Equal(expected, arr[..ln]);
        }

        [Fact]
        public void BuildReqMsg_RefusesEachBadField_WithItsCode()
        {
            byte[] arr = new byte[4096];
            Assert.Equal(0x1001, Build("Pur", "1", "1234", "1250", arr));
            Assert.Equal(0x1001, Build("PU", "1", "1234", "1250", arr));
            Assert.Equal(0x1002, Build("PUR", "1234", "1234", "1250", arr));
            Assert.Equal(0x1003, Build("PUR", "1", "12-4", "1250", arr));
            Assert.Equal(0x1004, Build("PUR", "1", "1234", "12.50", arr));
            Assert.Equal(0x1004, Build("PUR", "1", "1234", "1234567890123", arr));
            // After every refusal the buffer is still all zeros, so a refused build writes nothing
            // into it.
            Assert.Equal(new byte[4096], arr);
        }

        [Fact]
        public void ExtractResponse_TakesTheDataOfAWholeResponseFrameOnly()
        {
            byte[] mirror = Frame("MSG\x11" + "PROCESSING".PadRight(30));
            byte[] response = Frame("\x80" + "1RSP0090" + Data);
            byte[] inBuf = new byte[mirror.Length + response.Length];
            mirror.CopyTo(inBuf, 0);
            response.CopyTo(inBuf, mirror.Length);
            byte[] outBfr = new byte[20000];

            // The mirror frame in front is skipped; a frame without its LRC byte, or with a
            // changed one, gives 0.
            Assert.Equal(90, Extract(inBuf, "1234", 0, outBfr));
            Assert.Equal(Data, Encoding.ASCII.GetString(outBfr, 0, 90));
            Assert.Equal(0, Extract(inBuf[..^1], "1234", 0, outBfr));
            inBuf[inBuf.Length - 1] ^= 0x01;
            Assert.Equal(0, Extract(inBuf, "1234", 0, outBfr));
        }

        [Fact]
        public void ExtractResponse_TakesAResentResponseOnlyForTheSameEcrNoReceiptAndAmount()
        {
            byte[] response = Frame("\x80" + "1RSP0090" + Data);
            byte[] outBfr = new byte[20000];

            Assert.Equal(90, Extract(response, "1234", 1, outBfr));
            // With verifyEcrNo 1, receipt 1235 does not match the 1234 in Data, so 0 is expected.
            Assert.Equal(0, Extract(response, "1235", 1, outBfr));
        }
    }
}
