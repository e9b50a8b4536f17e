using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace dotNET_ECRLIB.Tests
{
    // The jobs that ECRLIB offers its callers, called as a point-of-sale program calls them, against the terminal stand-in.
    public class CallerJobs
    {
        const string Tcp = "127.0.0.1";
        const string BtAddress = "00:11:22:33:44:55";
        const string BtAddress2 = "00:11:22:33:44:66";
        static readonly ECRLIB ecr = ECRLIB.GetInstance();

        static byte[] Field(string text)
        {
            return Encoding.ASCII.GetBytes(text + "\0");
        }

        static string Purchase(string link, string receipt, string amount)
        {
            byte[] response = ecr.StartAUCECRTran(Field("PUR"), Field("1"), Field(receipt), Field(amount), Field("E"), null, null, null, null, link, 1);
            return Encoding.ASCII.GetString(response).TrimEnd('\0');
        }

        static int StartSend(string msgId, string amount)
        {
            // Only the returned code is checked by the tests; the 20000-byte buffer is never read
            // back.
            return ecr.Start_Send(Field(msgId), Field("1"), Field("77"), Field(amount), Field("E"), null, null, null, null, 0, 1, new byte[20000], 32817, new byte[1], 0);
        }

        // the response's DATA begins with the request's padded ECR no, receipt no and amount, then "000"
        static string Approved(string receipt, string amount)
        {
            // Approved("1234", "1250") gives "001" + "0000001234" + "000000001250" + "000", 28
            // characters, for ECR no "1".
            return "001" + receipt.PadLeft(10, '0') + amount.PadLeft(12, '0') + "000";
        }

        // what poll gives while a purchase of 12.50 runs over TCP
        static HashSet<string> SeenDuringPurchase(Func<string> poll)
        {
            HashSet<string> seen = new HashSet<string>();
            Thread purchase = new Thread(() => Purchase(Tcp, "5", "1250"));
            purchase.Start();
            while (purchase.IsAlive)
            {
                // Trim drops the padding to 30 characters, and the set keeps each distinct text,
                // so a message shown only for part of the run still counts when polled every 50
                // ms.
                seen.Add(poll().Trim());
                Thread.Sleep(50);
            }
            return seen;
        }

        static string NewLogLines(Action act)
        {
            // The length before act is kept, so Substring returns only what act appended; with no
            // file yet it starts at 0 and returns the whole file.
            string log = Path.Combine("Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            int logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            act();
            return File.ReadAllText(log).Substring(logged);
        }

        [Fact]
        public void CheckDevice_ReturnsTheTid_AndChangesTheConfigOnlyWhereItIsNotType7()
        {
            using (StandIn.Terminal())
            {
                byte[] tid = null;
                string logged = NewLogLines(() => tid = ecr.checkDevice2(Tcp));
                Assert.Equal(StandIn.Tid, Encoding.ASCII.GetString(tid));
                Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?: CHANGE CONFIG SUCCESS\n", logged);

                logged = NewLogLines(() => tid = ecr.checkDevice2(Tcp));
                Assert.Equal(StandIn.Tid, Encoding.ASCII.GetString(tid));
                Assert.DoesNotContain("CHANGE CONFIG", logged);
            }
        }

        [Fact]
        public void CheckDevice_IsNull_WhereNothingAnswersOrTheAddressIsUnusable()
        {
            Assert.Null(ecr.checkDevice2(Tcp));
            Assert.Null(ecr.checkDevice2("X"));
        }

        [Fact]
        public void Purchase_ReturnsTheResponseData()
        {
            using (StandIn.Terminal())
            {
                string data = Purchase(Tcp, "1234", "1250");
                Assert.StartsWith(Approved("1234", "1250"), data);
                Assert.Equal(90, data.Length);
            }
        }

        [Fact]
        public void MirrorMessage_ShowsTheTerminalWhileAPurchaseRuns_AndTransactionEndAfter()
        {
            using (StandIn.Terminal())
            {
                Assert.Contains("INSERT CARD", SeenDuringPurchase(ECRLIB.mirrorMessage));
                Assert.Equal("TRANSACTION END", ECRLIB.mirrorMessage());
            }
        }

        [Fact]
        public void MirrorMessageArabic_ShowsTheMessageWithEasternArabicDigits()
        {
            using (StandIn.Terminal())
            {
                Assert.Contains("AMOUNT ١٢.٥٠", SeenDuringPurchase(ECRLIB.mirrorMessageArabic));
            }
        }

        [Fact]
        public void SendCancel_EndsTheRunningPurchaseWith0x07()
        {
            using (StandIn.Terminal())
            {
                ecr.SetComms(1, Tcp);
                int code = 0;
                Thread purchase = new Thread(() => code = StartSend("PUR", "500"));
                purchase.Start();
                Assert.True(SpinWait.SpinUntil(() => ECRLIB.mirrorMessage().StartsWith("AMOUNT"), 10000));
                ECRLIB.sendCancel();
                purchase.Join();
                Assert.Equal(0x07, code);
            }
        }

        [Fact]
        public void StartSend_ReturnsOnceResIsSent()
        {
            using (StandIn.Terminal())
            {
                ecr.SetComms(1, Tcp);
                Assert.Equal(0x50, StartSend("RES", "0"));
            }
        }

        [Fact]
        public void StartSend_RefusesABadRequestBeforeOpeningTheLink_AndReturns0x01WithNoLink()
        {
            // a program's first purchase, at an address that SetComms ignores: no link, an empty response
            typeof(ECRLIB).GetField("comms", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal("", Purchase("", "5", "1250"));
            ecr.SetComms(1, Tcp);
            Assert.Equal(240, StartSend("PUR", "12.50"));
            Assert.Equal(0x01, StartSend("PUR", "1250"));
        }

        [Fact]
        public void SerialPort_ChecksTheDeviceAndRunsAPurchase()
        {
            using (StandIn.Terminal())
            using (StandIn.Socat())
            {
                Assert.Equal(StandIn.Tid, Encoding.ASCII.GetString(ecr.checkDevice2(StandIn.SerialPort)));
                Assert.StartsWith(Approved("42", "990"), Purchase(StandIn.SerialPort, "42", "990"));
            }
        }

        [Fact]
        public void Bluetooth_ConnectsChecksRunsAPurchaseAndDisconnects()
        {
            // The variable is set for the whole process, so it stays set for the tests that run
            // after this one.
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", BtAddress + "=127.0.0.1:2000," + BtAddress2 + "=127.0.0.1:2000");
            using (StandIn.Terminal())
            {
                ecr.BtConnect(BtAddress);
                // The test waits up to 15 s for status 2; after BtDisconnect it expects 4, and an
                // unmapped address gives null without changing that status.
                Assert.True(SpinWait.SpinUntil(() => ecr.getBtConnStatus2() == 2 && ecr.getBtConnStatus(), 15000));
                Assert.Equal(StandIn.Tid, Encoding.ASCII.GetString(ecr.checkDevice3(BtAddress)));
                Assert.Equal(2, ecr.getBtConnStatus2());
                Assert.StartsWith(Approved("43", "4200"), Purchase(BtAddress, "43", "4200"));
                Assert.Equal(StandIn.Tid, Encoding.ASCII.GetString(ecr.checkDevice3(BtAddress2)));
                ecr.BtDisconnect();
                Assert.Equal(4, ecr.getBtConnStatus2());
                Assert.Null(ecr.checkDevice3("00:11:22:33:44:99"));
                Assert.Equal(4, ecr.getBtConnStatus2());
            }
        }

        [Fact]
        public void GetInstance_GivesTheSameEcrlibEachTime()
        {
            Assert.Same(ECRLIB.GetInstance(), ECRLIB.GetInstance());
        }
    }
}
