/*
 * Runs transactions and device checks against a payment terminal over a serial port, TCP or
 * Bluetooth, all through one shared Comms object. SetComms must run first: it works out the link
 * type from the destination string, keeps or replaces the shared Comms, sets the daily log file
 * path and starts a timer that keeps a cached Bluetooth status. Start_Send then sends the start
 * command and waits for 0x06, sends a request built by the native BuildReqMsg, and reads until it
 * finds a valid response frame, which ExtractResponse turns into the caller's output buffer. While
 * it waits, prompt text from the terminal goes into the static MIRROR_MSG, which mirrorMessage and
 * mirrorMessageArabic return, and sendCancel can write a cancel frame on the same connection.
 */
using System.Threading;
using System;
using InTheHand.Net.Sockets;
using InTheHand.Net;

namespace dotNET_ECRLIB
{
    /// <summary>
    /// Most of the state is static and shared by every instance. The transaction flags
    /// (IN_START_SEND, log, commsType, szOutFile) belong to each instance, so GetInstance is the
    /// way to get a single consistent object.
    /// </summary>
    public class ECRLIB
    {
        /// <summary>
        /// Link type codes. SetComms stores one in commsType, and they are compared with
        /// comms.GetCommsType() to decide whether the shared connection must be rebuilt.
        /// </summary>
        private const int COMMS_SERIAL = 1;
        private const int COMMS_TCP = 2;
        private const int COMMS_BT = 3;
        /// <summary>
        /// Framing bytes. The response parser scans for them to find the start and end of a frame,
        /// and outgoing command frames are built with them.
        /// </summary>
        private const int STX = 0x02;
        private const int ETX = 0x03;
        /// <summary>
        /// Size of the request and response work buffers in Start_Send. The response buffer is
        /// replaced by ReadData's out array, so its real length can differ from this.
        /// </summary>
        private const int MAX_WRITE = 4096;
        /// <summary>
        /// Written as the first line of each new daily log file by Start_Send and the check-device
        /// functions.
        /// </summary>
        private const string ECRLIB_VER = "ver-20221015_CW00002";
        static FuncLib fn = new FuncLib();
        /// <summary>
        /// Latest status text for callers to poll. Start_Send sets it to prompts or result text and
        /// ends with "TRANSACTION END" on most exit paths. The check-device functions clear it to
        /// an empty string.
        /// </summary>
        static String MIRROR_MSG = "";
        static Logging logging = new Logging();
        /// <summary>
        /// Logging flag passed to every WriteLog_1 call from methods that take no log argument.
        /// Start_Send and StartAUCECRTran use their own log parameter instead.
        /// </summary>
        int log = 1;
        /// <summary>
        /// Stays -1 until SetComms accepts a destination. A destination that fails validation
        /// leaves the previous value.
        /// </summary>
        int commsType = -1;
        /// <summary>
        /// Relative path Logs/&lt;date&gt;.txt, rebuilt on each SetComms call, so a process running
        /// past midnight moves to a new file the next time SetComms runs.
        /// </summary>
        String szOutFile = "";
        /// <summary>
        /// Sent to the terminal in the configuration-change frame of the check-device functions and
        /// passed to ExtractResponse. The device check compares it with the type the terminal
        /// reports.
        /// </summary>
        static int ecrType = 7;
        /// <summary>
        /// Cached result of comms.getBtConnStatus(). It is refreshed by the timer and by the
        /// Bluetooth wait loops, and getBtConnStatus returns it.
        /// </summary>
        static bool btConnStatus = false;
        /// <summary>
        /// One connection object for the whole process. It is replaced only when the link type or
        /// destination changes, and sendCancel writes on it from a static context.
        /// </summary>
        static Comms comms = null;
        /// <summary>
        /// Reused for every transaction. ClearNGetInputData clears and refills it before each
        /// request is sent.
        /// </summary>
        static InputData inpdt = new InputData();
        static int txnLang = 0;
        static int ecrType_input = 0;
        static Int32 INSTANCE_NO = 0;
        /// <summary>
        /// Holds 241 while a transaction is in progress and 0 otherwise. Every return path of
        /// Start_Send after the request is accepted resets it, and StartAUCECRTran's exception
        /// handler does too, so a failed transaction does not block the next one.
        /// </summary>
        int IN_START_SEND = 0;

        /// <summary>
        /// 0 until the request has been written to the terminal, then 1.
        /// </summary>
        int txnReqSent = 0;

        int fnMirrorMsgCount = 0;

        /// <summary>
        /// The instance returned by GetInstance. No constructor is declared, so new ECRLIB() still
        /// works, but such an object shares the static fields and not the per-instance ones.
        /// </summary>
        static ECRLIB ecrlib = null;

        /// <summary>
        /// Creates the instance on the first call and returns the same object on every later call.
        /// </summary>
        public static ECRLIB GetInstance()
        {
            if (ecrlib == null)
            {
                ecrlib = new ECRLIB();
            }
            return ecrlib;
        }
        /// <summary>
        /// Stops the timer while it polls, then restarts it at 5000 ms. The first tick after
        /// SetComms comes after 2 s and later ones every 5 s, and a slow status query cannot
        /// overlap the next tick.
        /// </summary>
        private void btConnTmr_Elapsed(object sender,
        System.Timers.ElapsedEventArgs e)
        {
            btConnTmr.Stop();
            btConnStatus = comms.getBtConnStatus();
            btConnTmr.Interval = 5000;
            btConnTmr.Start();
        }
        // to set port, ip-address and eventhandler for timer
        public void SetComms(int logMsgs, String valueIPOrPort)
        {
            log = logMsgs;
            Test(COMMS_SERIAL, COMMS_TCP);
            szOutFile = System.IO.Path.Combine("Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            // The dot test comes first, so any destination containing '.' is handled as TCP, even
            // one starting with "COM".
            if (valueIPOrPort.Contains("."))
            {
                String tempIP = valueIPOrPort.Replace(".", "");
                if (!fn.checkNum(tempIP, tempIP.Length))
                {
                    return;
                }
                commsType = COMMS_TCP;
            }
            else if (valueIPOrPort.Contains(":") && (valueIPOrPort.Length == 17))
            {
                String tempBtMac = valueIPOrPort.Replace(":", "");
                if (!fn.checkHex(String2Bytes(tempBtMac), tempBtMac.Length))
                {
                    return;
                }
                commsType = COMMS_BT;
            }
            else
            {
                // The comparison is case-sensitive, so "com3" is rejected.
                if (!valueIPOrPort.StartsWith("COM"))
                {
                    return;
                }
                commsType = COMMS_SERIAL;
            }
            // Repeated calls with the same type and destination keep the existing Comms object. A
            // change closes the old connection before replacing it.
            if (comms == null)
            {
                comms = new Comms(commsType, valueIPOrPort, logging);
            }
            else if ((commsType != comms.GetCommsType()) || (valueIPOrPort != comms.GetCommsDest()))
            {
                comms.CloseConnection(log, szOutFile, 1);
                comms = new Comms(commsType, valueIPOrPort, logging);
            }
            // The interval is reset to 2 s on every call, so the first poll after a reconnect
            // comes quickly.
            btConnTmr.Interval = 2000; //2000 milliseconds = 2 seconds
            btConnTmr.SynchronizingObject = null;
            // Removing the handler before adding it keeps one subscription across repeated
            // SetComms calls. Delegates compare equal by target and method, so the fresh delegate
            // matches the one already attached.
            btConnTmr.Elapsed -= new System.Timers.ElapsedEventHandler(btConnTmr_Elapsed);
            btConnTmr.Elapsed += new System.Timers.ElapsedEventHandler(btConnTmr_Elapsed);
            // The timer runs for serial and TCP links as well, and polls comms.getBtConnStatus()
            // whatever the link type.
            btConnTmr.Start();
        }

        // =================================
        // START THE TRANSACTION
        // =================================
        public byte[] StartAUCECRTran(byte[] MSGID, byte[] ECRNO, byte[] ECR_RCPT, byte[] AMOUNT, byte[] A1, byte[] A2, byte[] A3, byte[] A4, byte[] A5, String ipaddressOrPort, int log)
        {
            byte[] bfrRtn = new byte[20000];
            SetComms(log, ipaddressOrPort);
            try
            {
                int device = 0;
                Start_Send(MSGID, ECRNO, ECR_RCPT, AMOUNT, A1, A2, A3, A4, A5, device, log, bfrRtn, 32817, new byte[1], 0);
            }
            catch (Exception e)
            {
                logging.WriteLog_1(log, e.Message, szOutFile);
                if (comms != null) comms.CloseConnection(log, szOutFile, 1);
                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;
            }
            return bfrRtn;
        }
        /// <summary>
        /// Imports from the native library. Test and Test2 use StdCall, while BuildReqMsg and
        /// ExtractResponse use Cdecl, and each must match how the native export was built or the
        /// stack is unbalanced on return.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("A90DllNative.dll", EntryPoint = "Test", ExactSpelling = false, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int Test(int a, int b);
        [System.Runtime.InteropServices.DllImport("A90DllNative.dll", EntryPoint = "Test2", ExactSpelling = false, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int Test2(Byte[] a, Byte[] b, Byte[] c, Byte[] d, Byte[] a1, Byte[] a2, Byte[] a3, Byte[] a4, Byte[] a5, int log, Byte[] bfr, int cnst, Byte[] bf2, int ln);
        /// <summary>
        /// Fills arr with the request frame and returns its length. Start_Send treats any result
        /// above 1000 as a validation error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("A90DllNative.dll", EntryPoint = "BuildReqMsg", ExactSpelling = false, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int BuildReqMsg(Byte[] Txn, Byte[] Msg, Byte[] Rcpt, Byte[] S1, Byte[] A1, Byte[] A2, Byte[] A3, Byte[] A4, Byte[] A5, int log, Byte[] arr, int ecrConst, Byte[] CustomData, int CustomDataLn);
        /// <summary>
        /// Turns the raw response in InBuf into the caller's format in outBfr and returns the
        /// number of bytes written. Start_Send passes the resend flag as verifyEcrNo and treats 0
        /// after a resend as unverified.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("A90DllNative.dll", EntryPoint = "ExtractResponse", ExactSpelling = false, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int ExtractResponse(Byte[] InBuf, int inLen, Byte[] outBfr, int ecrType, Byte[] ECR_No, Byte[] ECR_Recpt_No, Byte[] Trans_Amt, int verifyEcrNo, Byte[] Msg_ID, int log);
        /// <summary>
        /// Status codes: 241 when busy, 240 when the request is invalid, 0x01 when open or
        /// Bluetooth fails, 0x02 or 0x0A or 0x03 when the start command fails, 0x04 when the
        /// request is not sent, 0x50 for RES or DOW requests, 0x0C when no response arrives, 0x06
        /// when a NAK or ACK cannot be sent, 0x05, 0xF0 when a resent response is unverified, 0x07
        /// on cancel, 0xFF on success and 0x09 when retries are used up.
        /// </summary>
        public int Start_Send(byte[] Msg_ID1, byte[] ECR_No1, byte[] ECR_Recpt_No1, byte[] Trans_Amt1, byte[] addfield1a, byte[] addfield2a, byte[] addfield3a, byte[] addfield4a, byte[] addfield5a, int COMMportno1, int log, byte[] oBfr, int ecrConst, byte[] CustomData, int CustomDataLn)
        {
            bool bGotAckFlag = false;
            bool TEST_MODE = false;
            byte[] cmd = new byte[4];
            byte[] trans_req_msg_full = new byte[MAX_WRITE];
            byte[] response = new byte[MAX_WRITE];
            int sendRetCnt = 0;
            int resp_len = 0;
            int retry = 0;
            int DLL_RESP_LEN = 0;
            // Same size as the buffer StartAUCECRTran allocates. The final copy into oBfr is still
            // bounded by both lengths.
            byte[] DLL_RESP = new byte[20000];
            int send_len = 0;
            // Becomes 1 once the start command has been resent to ask for the response again, and
            // most success branches clear it to 0. It is passed to ExtractResponse as verifyEcrNo.
            int wait_iterations_since_retry = 0;
            byte[] timeoutDigits = new byte[50];
            // Relative to the working directory. Its first three bytes give the response timeout
            // in seconds.
            String strConfigFile = "CONFIG_COMMS.txt";            
            int wait_iterations = 0;

            // Requires SetComms to have run, because szOutFile must already name a file for the
            // existence check and the header write.
            if (!System.IO.Directory.Exists("Logs"))
            {
                System.IO.Directory.CreateDirectory("Logs");
            }
            if (!System.IO.File.Exists(szOutFile))
            {
                System.IO.File.WriteAllText(szOutFile, ECRLIB_VER + "\n");
            }

            // The busy check comes before the native calls and before any state changes, so a
            // rejected call leaves the running transaction undisturbed.
            if (IN_START_SEND == 241)
            {
                logging.WriteLog_1(log, "################ ALREADY IN TXN - REJECITNG THE NEW TXN REQUEST #####################", szOutFile);
                return 241;
            }
            Test(2, 3);
            Test2(Msg_ID1, ECR_No1, ECR_Recpt_No1, Trans_Amt1, addfield1a, addfield2a, addfield3a, addfield4a, addfield5a, log, trans_req_msg_full, ecrConst, CustomData, CustomDataLn);
            
            // On a validation error it returns 240 before IN_START_SEND is set, so the connection
            // is never opened for a request that failed validation.
            int trans_req_msg_len = BuildReqMsg(Msg_ID1, ECR_No1, ECR_Recpt_No1, Trans_Amt1, addfield1a, addfield2a, addfield3a, addfield4a, addfield5a, log, trans_req_msg_full, ecrConst, CustomData, CustomDataLn);
            if(trans_req_msg_len > 1000)
            {
                trans_req_msg_len = trans_req_msg_len & 0xFF;
                logging.WriteLog_1(log, "ERROR IN VALIDATING REQUEST - CHECK LOGFILE 3", szOutFile);
                return 240;
            }
            // From here on, every return resets IN_START_SEND to 0.
            IN_START_SEND = 241;
            txnReqSent = 0;
            fnMirrorMsgCount = 0;
            //Copy Input data to a global structure
            ClearNGetInputData(inpdt, Msg_ID1, ECR_No1, ECR_Recpt_No1, Trans_Amt1, addfield1a, addfield2a, addfield3a, addfield4a, addfield5a, CustomData, CustomDataLn);
            // The first bytes of additional fields 1 and 4 are kept. ecrType_input falls back to
            // 0x07 unless it is 0x05, 0xB5, 0x07 or 0x11, so an empty field 4 (first byte 0) gives
            // 0x07.
            txnLang = inpdt.addfield1[0];
            ecrType_input = inpdt.addfield4[0];
            if (ecrType_input != 0x05 && ecrType_input != 0xB5 && ecrType_input != 0x07 && ecrType_input != 0x11)
            {
                ecrType_input = 0x07;
            }
            logging.WriteLog_1(log, PrepareHeaderForLog(inpdt), szOutFile);
            // OpenConnection must return exactly 1. Any other value closes the connection and ends
            // the transaction with 0x01.
            if (comms.OpenConnection(log, szOutFile) != 1)
            {
                comms.CloseConnection(log, szOutFile, 1);
                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;
                return 0x01;
            }
            // Bluetooth links poll the link status once a second for up to 60 polls, about one
            // minute, then check once more before giving up.
            if (commsType == COMMS_BT)
            {
                int btConnWaitTimeOut = 0;
                btConnStatus = comms.getBtConnStatus();
                while (!btConnStatus)
                {
                    btConnStatus = comms.getBtConnStatus();
                    Thread.Sleep(1000);
                    btConnWaitTimeOut++;
                    if (btConnWaitTimeOut >= 60)
                    {
                        break;
                    }
                }
                btConnStatus = comms.getBtConnStatus();
                if (!btConnStatus)
                {
                    logging.WriteLog_1(log, "BT CONNECTION FAILED", szOutFile);
                    comms.CloseConnection(log, szOutFile, 0);
                    fnMirrorMsgCount = 0;
                    MIRROR_MSG = "TRANSACTION END";
                    IN_START_SEND = 0;
                    return 0x01;
                }
            }
            logging.WriteLog_1(log, "PORT OPENED", szOutFile);
            // SEND START COMMAND TO THE MACHINE
            fn.ClrIt(cmd, 0, cmd.Length); fn.MoveIt(cmd, "\x02\x0F\x03", 0, 0, 3); send_len = 4;
            int start_cmd_retries = 0;
            // A short write counts one retry and repeats at once, because continue in this
            // do-while goes straight to the always-true condition and skips the 140 ms pause. The
            // loop allows at most 11 attempts before the counter reaches 10.
            do
            {
                if (comms.SendData(log, szOutFile, cmd, send_len) != send_len)
                {
                    if (start_cmd_retries >= 10)
                    {
                        logging.WriteLog_1(log, "ERROR IN SENDING START COMMAND - STOP", szOutFile);
                        comms.CloseConnection(log, szOutFile, 1);
                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;
                        return 0x02;
                    }
                    else
                    {
                        logging.WriteLog_1(log, "ERROR IN SENDING START COMMAND - TRY AGAIN", szOutFile);
                        start_cmd_retries++;
                    }
                    continue;
                }
                logging.WriteLog_1(log, "SENT START COMMAND - RECV MSG THREAD FOR ACK OF START CMD", szOutFile);
                fn.ClrIt(response, 0, response.Length);
                // A failed read ends the method only once the retry count has reached 10. Before
                // that, the loop still checks the first byte of whatever ReadData left in
                // response.
                if (comms.ReadData(log, szOutFile, out response, 3, 0) <= 0)
                {
                    logging.WriteLog_1(log, "ERROR IN RECEIVING ACK FOR START COMMAND", szOutFile);
                    if (start_cmd_retries >= 10)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;
                        return 0x0A;
                    }

                }
                if (bGotAckFlag)
                {
                    if (response[0] == 0x06)  // If ACK is readable break
                        break;
                }
                else
                {
                    // A reply that starts with 0x06 counts as the acknowledgement, even if more
                    // bytes follow it in the same read.
                    if (response[0] == 0x06) // if got ACK in one go
                    {
                        bGotAckFlag = true;
                        break;
                    }
                }
                // At 10 retries the loop exits with bGotAckFlag still false, which the check after
                // the loop turns into 0x03.
                if (start_cmd_retries >= 10)
                    break;
                else
                    start_cmd_retries++;
                Thread.Sleep(140);
                logging.WriteLog_1(log, "DIDNT RECEIVE ACK FOR START COMMAND: RETRYING", szOutFile);
            }
            while (true);
            if (!bGotAckFlag)
            {
                comms.CloseConnection(log, szOutFile, 1);
                logging.WriteLog_1(log, "DIDNT RECEIVE ACK FOR START COMMAND IN 10 TRIES:  - RETURN 0x03", szOutFile);
                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;
                return 0x03;
            }
            // The write must report the full request length. A partial write is treated the same
            // as a failed one.
            if (comms.SendData(log, szOutFile, trans_req_msg_full, trans_req_msg_len) != trans_req_msg_len)
            {
                comms.CloseConnection(log, szOutFile, 1);
                logging.WriteLog_1(log, "ERROR IN SENDING THE TXN REQUEST:  - RETURN 0x04", szOutFile);
                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;
                return 0x04;
            }
            txnReqSent = 1;
            logging.WriteLog_1(log, "WAITING FOR EFTPOS TO COMPLETE THE TXN", szOutFile);
            // For message IDs starting with RES or DOW the method does not wait for a response. It
            // returns 0x50 without closing the connection and without changing MIRROR_MSG.
            if ((fn.CmpBuf(inpdt.Msg_ID, String2Bytes("RES"), 0, 0, 3) == 0) || (fn.CmpBuf(inpdt.Msg_ID, String2Bytes("DOW"), 0, 0, 3) == 0))
            {
                IN_START_SEND = 0;
                return 0x50;
            }
            retry = 0;
            bGotAckFlag = false;
            int resp_received;
            // Each pass reads one block and classifies it as an ACK, a prompt, a valid frame or
            // bad data. The loop ends when a valid frame sets bGotAckFlag or when retry reaches 5.
            do
            {
                resp_len = 0;
                resp_received = 0;
                if (!TEST_MODE)
                {
                    int responseTimeout;
                    // Passes that end with continue (an ACK or a prompt) leave retry at 0. The
                    // config file is then read again and the full timeout applies to each wait,
                    // and only after a real retry does the wait drop to 8 seconds.
                    if (retry > 0)
                    {
                        responseTimeout = 8; // set 8 seconds
                        logging.WriteLog_1(log, "RCV MSG THREAD WITH 8 SEC RESPONSE TIME", szOutFile); //use 8 secs after retry 
                    }
                    else
                    {
                        fn.ClrIt(timeoutDigits, 0, timeoutDigits.Length);
                        if ((fn.GetBytesFromFile(out timeoutDigits, strConfigFile, 3)) == 1)
                        {
                            wait_iterations = 0;
                            // Reads three ASCII digits in order. "120" builds up 1, then 12, then
                            // 120, and is accepted as 120 seconds. "045" gives 45, which is
                            // outside 60 to 240, so 180 is used. Any non-digit, as in "12x", gives
                            // 180 at once.
                            for (int i = 0; i < 3; i++)
                            {
                                if (((timeoutDigits[i] - 0x30) >= 0) && ((timeoutDigits[i] - 0x30) <= 9))
                                    wait_iterations = (10 * wait_iterations) + (timeoutDigits[i] - 0x30);
                                else
                                {
                                    wait_iterations = 180;
                                    break;
                                }
                            }
                            if ((wait_iterations >= 60) && (wait_iterations <= 240))
                            {
                                responseTimeout = wait_iterations;
                            }
                            else
                            {
                                responseTimeout = 180;
                            }
                        }
                        else
                        {
                            responseTimeout = 180; // set 180 seconds if config file is not available
                        }
                        logging.WriteLog_1(log, "RCV MSG THREAD WITH " + responseTimeout + " SEC RESPONSE TIME", szOutFile);
                    }
                    // A 500 ms pause before each read. The main loop's own 500 ms pause is skipped
                    // when a pass ends with continue, so this one still spaces reads out.
                    Thread.Sleep(500);
                    resp_received = comms.ReadData(log, szOutFile, out response, responseTimeout, 1);
                    // Without TEST_MODE, a read of zero or fewer bytes ends the transaction with
                    // 0x0C at once instead of counting a retry.
                    if (resp_received <= 0)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        logging.WriteLog_1(log, "ERROR IN RECEIVING RESPONSE FOR TXN REQUEST:  - RETURN 0x0C", szOutFile);
                        comms.CloseConnection(log, szOutFile, 1);
                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;
                        return 0x0c;
                    }
                }
                if (resp_received > 0)
                {
                    // Bounds the length by the array ReadData returned, because every index check
                    // below relies on resp_len.
                    resp_len = Math.Min(resp_received, response.Length);
                    // A lone 0x06 acknowledges the request. continue goes to the loop condition,
                    // which is still true, so the next read waits for the actual response.
                    if ((response[0] == 0x06) && (resp_len == 1))  // ACK
                    {
                        logging.WriteLog_1(log, "ACK RECEIVED", szOutFile);
                        continue;
                    }
                    // Prompt frames carry STX at byte 0 and 0x11 at byte 4. The text starts at
                    // byte 5 and is cut to at most 30 bytes or the end of the buffer, so a 20-byte
                    // buffer gives 15 characters. ASCII decoding turns bytes above 0x7F into '?'.
                    if ((response.Length > 4) && (response[0] == STX) && (response[4] == 0x11))  // MIRROR MESSAGE RESPONSE
                    {
                        if (fn.CmpBuf(response, String2Bytes("WRONG PIN"), 5, 0, 9) == 0) //Custom Code for wrong pin (WRONG PIN -> ENTER PIN)
                        {
                            MIRROR_MSG = "ENTER PIN";
                        }
                        else
                        {
                            MIRROR_MSG = Bytes2String(response, 5, Math.Max(0, Math.Min(30, response.Length - 5)));
                        }

                        logging.WriteLog_1(log, "MIRROR MSG RCVD - " + MIRROR_MSG, szOutFile);
                        continue;
                    }
                    // The same prompt layout shifted one byte, for a read that holds the ACK and
                    // the prompt together. Here the compared text is "REENTER PIN" at byte 6 over
                    // 11 bytes.
                    if ((response.Length > 5) && (response[0] == 0x06) && (response[1] == STX) && (response[5] == 0x11))  // MIRROR MESSAGE RESPONSE (SOMETIMES RCVD BOTH ACK AND MSG ON SAME BUFFER)
                    {
                        if (fn.CmpBuf(response, String2Bytes("REENTER PIN"), 6, 0, 11) == 0) //Custom Code for wrong pin (REENTER PIN -> ENTER PIN)
                        {
                            MIRROR_MSG = "ENTER PIN";
                        }
                        else
                        {
                            MIRROR_MSG = Bytes2String(response, 6, Math.Max(0, Math.Min(30, response.Length - 6)));
                        }
                        logging.WriteLog_1(log, "MIRROR MSG RCVD - " + MIRROR_MSG, szOutFile);
                        continue;
                    }
                    byte lrc;
                    int start_pos_org = 0;
                    int stx_pos = 0;
                    // Scans backward for the last ETX. If the byte before it is also ETX, etx_pos
                    // steps onto the first of the pair. Example: with 10 bytes ending in ETX and
                    // LRC, etx_pos is 8. With no ETX at all, etx_pos ends at 0.
                    int etx_pos = resp_len - 1;
                    for (; etx_pos > 0; etx_pos--)
                    {
                        if (response[etx_pos] == ETX)
                        {
                            if (response[etx_pos - 1] == ETX)
                                etx_pos--;
                            break;
                        }
                    }
                    // Records the first STX whose bytes 3 to 5 after it spell "RSP" (0x52 0x53
                    // 0x50). If none is found start_pos_org stays 0.
                    for (stx_pos = 0; stx_pos < resp_len; stx_pos++)
                    {
                        if ((stx_pos + 5 < resp_len) && ((response[stx_pos] == STX) && (response[stx_pos + 3] == 0x52) && (response[stx_pos + 4] == 0x53) && (response[stx_pos + 5] == 0x50)))
                        {
                            start_pos_org = stx_pos;
                            break;
                        }
                    }
                    int find_rsp_count = fn.GetStringCount(response, 0, "RSP", 3/*strlen("RSP")*/, resp_len);
                    int rsp1_pos = 0;
                    int start_pos = 0;
                    int data_len = 0;
                    int datalen = 0;
                    byte[] temp = new byte[MAX_WRITE];
                    // Walks rsp1_pos through the "RSP" matches. After the walk the match is
                    // checked as a full frame: STX three bytes before it, four length digits after
                    // it, data, ETX and an LRC byte.
                    if (find_rsp_count > 0)
                    {
                        rsp1_pos = -1;
                        for (int temp_cnt = 0; temp_cnt < find_rsp_count; temp_cnt++)
                        {
                            if (temp_cnt == 0)
                                rsp1_pos = fn.StrLnChar_str2(response, 0, "RSP", 3/*strlen("RSP")*/, resp_len);
                            else
                            {
                                rsp1_pos = fn.StrLnChar_str2(response, rsp1_pos, "RSP", 3/*strlen("RSP")*/, resp_len - rsp1_pos);
                                fn.ClrIt(temp, 0, temp.Length);
                                if ((etx_pos >= start_pos_org) && (etx_pos + 2 <= response.Length) && (etx_pos - start_pos_org + 2 <= temp.Length))
                                    fn.MoveIt(temp, response, 0, start_pos_org, etx_pos - start_pos_org + 2);
                            }
                        }
                        // This break leaves the whole response loop, not just this block, with
                        // bGotAckFlag false. The method then returns 0x09.
                        if (rsp1_pos == -1)
                            break;
                        if (rsp1_pos >= 3)
                        {
                            if (response[rsp1_pos - 3] == STX)  // STX before RSP
                            {
                                start_pos = rsp1_pos - 3;
                                if (rsp1_pos + 3 + 4 <= resp_len)  // 4 bytes of len
                                {
                                    if (fn.checkNum(response, rsp1_pos + 3, 4))
                                    {
                                        // Packs the low nibble of each length digit into one
                                        // 16-bit value, so the digits "0123" give 0x0123 before
                                        // Bcd2Bin_Word2 turns it into data_len.
                                        datalen = response[rsp1_pos + 3] & 0x0F;
                                        datalen <<= 4;
                                        datalen |= response[rsp1_pos + 4] & 0x0F;
                                        datalen <<= 4;
                                        datalen |= response[rsp1_pos + 5] & 0x0F;
                                        datalen <<= 4;
                                        datalen |= response[rsp1_pos + 6] & 0x0F;
                                        data_len = fn.Bcd2Bin_Word2((short)datalen);
                                        if (rsp1_pos + 3 + 4 + data_len < resp_len) // STX...RSP??LENLENLENLEND1D2D3D4D5...D??ETXLRC
                                        {
                                            if (response[rsp1_pos + 3 + 4 + data_len] == ETX)
                                            {
                                                if (rsp1_pos + 3 + 4 + data_len + 1 < resp_len)
                                                {
                                                    // The LRC covers everything from the byte after STX
                                                    // through ETX, which is data_len + 10 bytes. This is
                                                    // the same span that sendCancel and the device check
                                                    // use for their own frames.
                                                    if (response[rsp1_pos + 3 + 4 + data_len + 1] == fn.CalcLRC(response, start_pos + 1, data_len + 9 + 1))
                                                    {
                                                        bGotAckFlag = true;
                                                        MIRROR_MSG = "Response Received  ";
                                                        logging.WriteLog_1(log, "Response Received ", szOutFile);
                                                        wait_iterations_since_retry = 0;
                                                        break;
                                                    }
                                                    else // if LRC is incorrect search again after RSP, because at times we seem to match the RSP with RSPQ
                                                    {
                                                        rsp1_pos += 3;
                                                    }
                                                }
                                                else
                                                {
                                                    rsp1_pos += 3;
                                                }
                                            }
                                            else
                                            {
                                                rsp1_pos += 3;
                                            }
                                        }
                                        else
                                        {
                                            rsp1_pos += 3;
                                        }
                                    }
                                    else
                                    {
                                        rsp1_pos += 3;
                                    }
                                }
                                else
                                {
                                    rsp1_pos += 3;
                                }
                            }
                            else
                            {
                                rsp1_pos += 3;
                            }
                        }
                        else
                        {
                            // Reached when the "RSP" match sits within three bytes of the start,
                            // so no STX can come before it. The buffer is cut to its first
                            // resp_len bytes, where resp_len is the earlier ETX index minus
                            // start_pos_org plus 2, kept between 2 and two less than the smaller
                            // buffer length.
                            rsp1_pos += 3;
                            resp_len = etx_pos - start_pos_org + 2;
                            resp_len = Math.Max(2, Math.Min(resp_len, Math.Min(temp.Length, response.Length) - 2));
                            fn.ClrIt(temp, 0, temp.Length);
                            fn.MoveIt(temp, response, 0, 0, Math.Min(response.Length, temp.Length));
                            fn.ClrIt(response, 0, response.Length);
                            fn.MoveIt(response, temp, 0, 0, resp_len);
                            start_pos_org = 0;
                            // With start_pos_org 0, etx_pos now lies two bytes past the ETX found
                            // earlier. The etx_pos - 2 test is what matches that ETX: an ETX at 8
                            // gives resp_len 10 and etx_pos 10.
                            etx_pos = resp_len;
                            lrc = fn.CalcLRC(response, start_pos_org + 1, etx_pos);
                            if (response[0] == STX)
                            {
                                if (response[etx_pos] == ETX || response[etx_pos - 2] == ETX)
                                {
                                    if (fn.CmpBuf(response, String2Bytes("MSG"), 1, 0, 3) != 0)
                                    {
                                        // A frame is accepted either when the byte after etx_pos
                                        // matches the LRC, or when byte 1 is another STX whatever
                                        // the LRC.
                                        if (response[etx_pos + 1] == lrc || response[1] == STX)
                                        {
                                            bGotAckFlag = true;
                                            MIRROR_MSG = "Response Received  ";
                                            logging.WriteLog_1(log, "Response Received ", szOutFile);
                                            wait_iterations_since_retry = 0;
                                            break;
                                        }
                                    }
                                }
                            }
                            // retry the check with an STX put in front of the received data
                            fn.ClrIt(temp, 0, temp.Length);
                            // Builds in temp a copy of the data with STX put in front, then scans
                            // backward for ETX again over at most resp_received + 1 bytes. If it
                            // is accepted, temp is copied back into response so ExtractResponse
                            // gets the frame with STX at the front.
                            temp[0] = STX;
                            fn.MoveIt(temp, response, 1, 0, Math.Min(response.Length, temp.Length - 1));
                            resp_len = Math.Min(resp_received + 1, Math.Min(temp.Length - 1, response.Length));
                            etx_pos = resp_len - 1;
                            for (; etx_pos > 0; etx_pos--)
                            {
                                if (temp[etx_pos] == ETX)
                                {
                                    if (temp[etx_pos - 1] == ETX)
                                        etx_pos--;
                                    break;
                                }
                            }
                            lrc = fn.CalcLRC(temp, start_pos_org + 1, etx_pos);
                            if (temp[0] == STX)
                            {
                                if (temp[etx_pos] == ETX || (etx_pos >= 2 && temp[etx_pos - 2] == ETX))
                                {
                                    if (fn.CmpBuf(temp, String2Bytes("MSG"), 1, 0, 3) != 0)
                                    {
                                        if (temp[etx_pos + 1] == lrc || temp[1] == STX)
                                        {
                                            fn.ClrIt(response, 0, response.Length);
                                            fn.MoveIt(response, temp, 0, 0, resp_len);
                                            bGotAckFlag = true;
                                            MIRROR_MSG = "Response Received  ";
                                            logging.WriteLog_1(log, "Response Received ", szOutFile);
                                            wait_iterations_since_retry = 0;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The general check for frames that no earlier branch accepted. The LRC runs
                    // from the byte after start_pos_org up to etx_pos. The frame needs STX at byte
                    // 0, ETX at etx_pos with room for one byte after it, and bytes 1 to 3 that do
                    // not read "MSG".
                    lrc = fn.CalcLRC(response, start_pos_org + 1, etx_pos);

                    if (response[0] == STX)
                    {
                        if (etx_pos + 1 < response.Length && response[etx_pos] == ETX && fn.CmpBuf(response, String2Bytes("MSG"), 1, 0, 3) != 0)
                        {
                            if (response[etx_pos + 1] == lrc || response[1] == STX)
                            {
                                bGotAckFlag = true;
                                MIRROR_MSG = "Response Received  ";
                                logging.WriteLog_1(log, "Response Received ", szOutFile);
                                break;
                            }
                        }
                    }
                    // Frames that start with STX and are not "MSG", and frames with 0x01 0x01 at
                    // bytes 4 and 5, are only logged. Neither is NAKed here, and both go straight
                    // to the retry handling below.
                    if ((response[0] == STX) && (fn.CmpBuf(response, String2Bytes("MSG"), 1, 0, 3) != 0))
                    {
                        MIRROR_MSG = "Waiting for valid response ";
                        logging.WriteLog_1(log, "Invalid Response Received ", szOutFile);
                    }
                    else if ((response.Length > 5) && (response[0] == STX) && (response[4] == 0x01) && (response[5] == 0x01))
                    {
                        logging.WriteLog_1(log, "Junk Data Received ", szOutFile);
                    }
                    else
                    {
                        if ((response.Length > 4) && (response[0] == STX) && (response[4] == 0x11)) // MIRROR MESSAGE RESPONSE
                        {
                            if (fn.CmpBuf(response, String2Bytes("REENTER PIN"), 5, 0, 11) == 0) //CUSTOM CODE - TO DISPLAY CORRECT MSG DESPITE WRONG PIN BEING RECEIVED AS MIRROR MSG
                            {
                                MIRROR_MSG = "ENTER PIN";
                            }
                            else
                            {
                                MIRROR_MSG = Bytes2String(response, 5, Math.Max(0, Math.Min(30, response.Length - 5)));
                            }
                            logging.WriteLog_1(log, "MIRROR MSG RCVD - " + MIRROR_MSG, szOutFile);
                            continue;
                        }
                        // While the last prompt was "ENTER PIN", data that cannot be understood is
                        // ignored. The loop reads again without counting a retry.
                        if (MIRROR_MSG.Trim() == "ENTER PIN" && resp_len > 0)
                        {
                            continue;
                        }
                        // On the first four retries a 0x15 byte is sent (logged as a NAK), along
                        // with the computed LRC and the raw bytes. If that write fails, the
                        // connection is reopened, and failure to reopen ends the method with 0x06.
                        if (retry < 4)
                        {
                            sendRetCnt = comms.SendData(log, szOutFile, new byte[] { 0x15 }, 1);
                            logging.WriteLog_1(log, "(SENT NAK)LRC ERROR IN TXN RESPONSE", szOutFile);
                            logging.WriteLog_1(log, "DLL LRC = " + fn.HexToAscString2(new byte[] { lrc }, 1) + "   DATA LEN : " + resp_len, szOutFile);
                            logging.WriteLog_1(log, "RAW DATA= " + fn.HexToAscString2(response, Math.Min(resp_len, response.Length)), szOutFile);
                            if (sendRetCnt != 1)
                            {
                                comms.CloseConnection(log, szOutFile, 1);
                                logging.WriteLog_1(log, "CANNOT SEND NAK - TXN END", szOutFile);
                                if (comms.OpenConnection(log, szOutFile) != 1)
                                {
                                    retry = 5;
                                    comms.CloseConnection(log, szOutFile, 1);
                                    logging.WriteLog_1(log, "CANNOT OPEN PORT AGAIN; ENDING TRANSACTION - RETURN 0x06", szOutFile);
                                    fnMirrorMsgCount = 0;
                                    MIRROR_MSG = "TRANSACTION END";
                                    IN_START_SEND = 0;
                                    return 0x06;
                                }
                            }
                        }
                        else if ((response[0] == STX) && (resp_len >= 2) && (resp_len - 2 < response.Length) && (response[resp_len - 2] == ETX))
                        {
                            bGotAckFlag = true;
                            MIRROR_MSG = "Response Received ";
                            break;
                        }
                    }
                    logging.WriteLog_1(log, "RCVD SOME DATA; NOT GOOD RESPONSE; TRY AGAIN", szOutFile);
                    // A NAK is sent here only while retry is still 0, before it is counted.
                    if (retry == 0)
                    {
                        sendRetCnt = comms.SendData(log, szOutFile, new byte[] { 0x15 }, 1);
                    }
                    retry++;
                    // Below five retries the three-byte start command is sent again to ask the
                    // terminal to repeat its response, and the resend flag is set for
                    // ExtractResponse. If the write and the reopen both fail, retry is set to 5
                    // and the method returns 0x09.
                    if (retry < 5)
                    {
                        logging.WriteLog_1(log, "AS THE RETRY COUNTER IS < 5 WILL ASK THE TERMINAL TO SEND RESPONSE AGAIN", szOutFile);

                        if (resp_len == 0)
                        {
                            logging.WriteLog_1(log, "RCVD 0 BYTES; MAY BE ISSUE WITH SERIAL PORT, CLOSE N OPEN AGAIN ############", szOutFile);
                            comms.CloseConnection(log, szOutFile, 1);
                            comms.OpenConnection(log, szOutFile);
                        }

                        sendRetCnt = comms.SendData(log, szOutFile, new byte[] { STX, 0x0F, ETX }, 3);
                        wait_iterations_since_retry = 1;
                        if (sendRetCnt != 3)
                        {
                            comms.CloseConnection(log, szOutFile, 1);
                            logging.WriteLog_1(log, "ERROR SENDING RETRY REQUEST TO TERMINALS; WILL TRY TO OPEN CONNECTION AGAIN", szOutFile);
                            if (comms.OpenConnection(log, szOutFile) != 1)
                            {
                                retry = 5;
                                logging.WriteLog_1(log, "CANNOT OPEN COMM PORT AGAIN; ENDING TRANSACTION", szOutFile);
                            }
                        }
                    }
                }
                else
                {
                    // Handles a pass that got no data by counting it as a retry and asking for the
                    // response again, the same way as for bad data.
                    retry++;
                    if (retry < 5)
                    {
                        logging.WriteLog_1(log, "AS THE RETRY COUNTER IS < 5 (err!=2) WILL ASK THE TERMINAL TO SEND RESPONSE AGAIN", szOutFile);
                        if (resp_len == 0)
                        {
                            logging.WriteLog_1(log, "RCVD 0 BYTES; MAY BE ISSUE WITH SERIAL PORT, CLOSE N OPEN AGAIN ############", szOutFile);
                            comms.CloseConnection(log, szOutFile, 1);
                            comms.OpenConnection(log, szOutFile);
                        }
                        sendRetCnt = comms.SendData(log, szOutFile, new byte[] { STX, 0x0F, ETX }, 3);
                        wait_iterations_since_retry = 1;
                        if (sendRetCnt != 3)
                        {
                            comms.CloseConnection(log, szOutFile, 1);
                            logging.WriteLog_1(log, "ERROR SENDING RETRY REQUEST TO TERMINALS; WILL TRY TO OPEN CONNECTION AGAIN", szOutFile);
                            if (comms.OpenConnection(log, szOutFile) != 1)
                            {
                                retry = 5;
                                logging.WriteLog_1(log, "CANNOT OPEN PORT AGAIN; ENDING TRANSACTION", szOutFile);
                            }
                        }
                    }
                    else
                    {
                        logging.WriteLog_1(log, "WAITED 2 MINS & NO RESPONSE YET; SEEMS LIKE A PROBLEM; EXITING", szOutFile);
                    }
                }
                Thread.Sleep(500);
            }
            while (!bGotAckFlag && retry < 5);
            // On acceptance the terminal gets a single 0x06, then ExtractResponse converts the
            // frame. A failure to write that byte returns 0x06 before anything is copied to oBfr.
            if (bGotAckFlag)
            {
                if (resp_received == 0)
                {
                    comms.CloseConnection(log, szOutFile, 1);
                    logging.WriteLog_1(log, "ERROR IN COMM PORT WHILE RECEIVING RESPONSE FOR TXN REQUEST:  - RETURN 0x05", szOutFile);
                    fnMirrorMsgCount = 0;
                    MIRROR_MSG = "TRANSACTION END";
                    IN_START_SEND = 0;
                    return 0x05;
                }
                logging.WriteLog_1(log, "RESPONSE FOR TXN REQUEST RECEIVED OK", szOutFile);
                sendRetCnt = comms.SendData(log, szOutFile, new byte[] { 0x06 }, 1);
                if (sendRetCnt != 1)
                {
                    comms.CloseConnection(log, szOutFile, 1);
                    logging.WriteLog_1(log, "ERROR IN SENDING ACK FOR TXN RESPONSE:  - RETURN 0x06", szOutFile);
                    fnMirrorMsgCount = 0;
                    MIRROR_MSG = "TRANSACTION END";
                    IN_START_SEND = 0;
                    return 0x06;
                }
                logging.WriteLog_1(log, "SENT ACK FOR TXN RESPONSE", szOutFile);
                DLL_RESP_LEN = ExtractResponse(response, Math.Min(resp_len, response.Length), DLL_RESP, ecrType, ECR_No1, ECR_Recpt_No1, Trans_Amt1, wait_iterations_since_retry, Msg_ID1, log);
                // An empty result is rejected only when the frame came after a resend. Without a
                // resend, an empty result still goes on, copies nothing and can return 0xFF.
                if (DLL_RESP_LEN == 0 && wait_iterations_since_retry == 1)
                {
                    logging.WriteLog_1(log, "RETRY RESPONSE FROM TERMINAL NOT VERIFIED", szOutFile);
                    fnMirrorMsgCount = 0;
                    MIRROR_MSG = "TRANSACTION END";
                    IN_START_SEND = 0;
                    return 0xF0;  // 240
                }
                logging.WriteLog_1(log, fn.HexToAscString2(DLL_RESP, Math.Min(resp_received, DLL_RESP.Length)), szOutFile);
                logging.WriteLog_1(log, "########## B4 COPYING RESPONSE BYTES (%d) TO RESPONSE BUFFER ###########", szOutFile);
                // Copies no more than the smallest of the result length, the caller's buffer and
                // DLL_RESP, so a short caller buffer truncates the result.
                fn.MoveIt(oBfr,DLL_RESP,0,0,Math.Min(DLL_RESP_LEN, Math.Min(oBfr.Length, DLL_RESP.Length)));
                logging.WriteLog_1(log, "COPIED RESPONSE BYTES TO RESPONSE BUFFER", szOutFile);
                // The connection is closed before the cancel check, so both remaining returns
                // leave it closed.
                comms.CloseConnection(log, szOutFile, 1);

                // Bytes 7 to 9 of the raw frame are what the code treats as a cancel reply.
                // MIRROR_MSG is set to the cancel text and then at once to "TRANSACTION END", so
                // pollers see only the latter.
                if ((response.Length > 9) && (response[7] == 0x43) && (response[8] == 0x41) && (response[9] == 0x4E))
                {
                    logging.WriteLog_1(log, "RECEIVED CANCEL AS TXN RESPONSE - RETURN 0x07", szOutFile);
                    MIRROR_MSG = "RECEIVED CANCEL FROM TERMINAL";
                    fnMirrorMsgCount = 0;
                    MIRROR_MSG = "TRANSACTION END";
                    IN_START_SEND = 0;
                    return 0x07;
                }
                logging.WriteLog_1(log, "TXN RESPONSE RECEIVED OK - RETURN 0xFF", szOutFile);
                MIRROR_MSG = "TXN RESPONSE RECEIVED OK";
                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;
                return 0xFF;
            }
            comms.CloseConnection(log, szOutFile, 1);
            logging.WriteLog_1(log, "ERROR IN RECEIVING TXN RESPONSE:  - RETURN 0x09", szOutFile);
            fnMirrorMsgCount = 0;
            MIRROR_MSG = "TRANSACTION END";
            IN_START_SEND = 0;
            return 0x09;
        }
        /// <summary>
        /// Copies the caller's request fields into the shared InputData after clearing it. Msg_ID
        /// is copied at its fixed width, and the ECR number, receipt number and amount go through
        /// PadLeftZeroes into their out fields at the InputData widths. Each additional field is
        /// copied up to the length StrLn gives with a limit of 24, and fields 2 to 5 are skipped
        /// when null or when that length is zero.
        /// </summary>
        private void ClearNGetInputData(InputData inp, Byte[] MsgID, Byte[] ECRNo, Byte[] ECRRecptNo, Byte[] TxnAmt, Byte[] addfld1, Byte[] addfld2, Byte[] addfld3, Byte[] addfld4, Byte[] addfld5, Byte[] CustomData, int CustomDataLn)
        {
            int addfld5Ln = 0;
            inp.clear();
            fn.MoveIt(inp.Msg_ID, MsgID, 0, 0, InputData.S_Msg_ID);
            fn.PadLeftZeroes(ECRNo, InputData.S_ECR_No, out inp.ECR_No);
            fn.PadLeftZeroes(ECRRecptNo, InputData.S_ECR_Recpt_No, out inp.ECR_Recpt_No);
            fn.PadLeftZeroes(TxnAmt, InputData.S_Trans_Amt, out inp.Trans_Amt);
            fn.MoveIt(inp.addfield1, addfld1, 0, 0, fn.StrLn(addfld1, 0, 24));
            int addfldLn = 0;
            if (addfld2 != null)
            {
                addfldLn = fn.StrLn(addfld2, 0, 24);
                if (addfldLn > 0)
                {
                    fn.MoveIt(inp.addfield2, addfld2, 0, 0, addfldLn);
                }
            }
            addfldLn = 0;
            if (addfld3 != null)
            {
                addfldLn = fn.StrLn(addfld3, 0, 24);
                if (addfldLn > 0)
                {
                    fn.MoveIt(inp.addfield3, addfld3, 0, 0, fn.StrLn(addfld3, 0, 24));
                }

            }
            addfldLn = 0;
            if (addfld4 != null)
            {
                addfldLn = fn.StrLn(addfld4, 0, 24);
                if (addfldLn > 0)
                {
                    fn.MoveIt(inp.addfield4, addfld4, 0, 0, fn.StrLn(addfld4, 0, 24));
                }
            }
            addfldLn = 0;
            if (addfld5 != null)
            {                
                addfldLn = fn.StrLn(addfld5, 0, 24);
                if (addfldLn > 0)
                {
                    fn.MoveIt(inp.addfield5, addfld5, 0, 0, fn.StrLn(addfld5, 0, 24));
                }
            }
            // Additional field 5 is copied a second time into ECR_BranchCode, this time with a
            // limit of 50 and only when CheckAscii returns 1.
            if (addfld5 != null) // branch code is part of additional field5
            {
                addfld5Ln = fn.StrLn(addfld5, 0, 50);
                if (addfld5Ln > 0)
                {
                    if (fn.CheckAscii(addfld5, 0, addfld5Ln) == 1) // We are supporting alphanumetics in all Addfields)
                    {
                        fn.MoveIt(inp.ECR_BranchCode, addfld5, 0, 0, fn.StrLn(addfld5, 0, 50));
                    }
                }
            }
            // Custom data is copied for exactly CustomDataLn bytes. Zero or a negative length
            // copies nothing.
            if (CustomDataLn > 0)
            {
                fn.MoveIt(inp.CustomData, CustomData, 0, 0, CustomDataLn);
            }
        }
        /// <summary>
        /// Builds one log line of the form "TXN: ...; ECR NO: ...; ...". The fixed-width fields are
        /// decoded whole, so trailing zero bytes appear as NUL characters, while empty additional
        /// fields print "NONE", for example "ADD FIELD2: NONE; ".
        /// </summary>
        private string PrepareHeaderForLog(InputData inp)
        {
            int fldLen = 0;
            String dbgHdr = "TXN: ";
            fldLen += 5;
            dbgHdr += Bytes2String(inp.Msg_ID);
            fldLen += 3;
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "ECR NO: ";
            fldLen += 7;
            dbgHdr += Bytes2String(inp.ECR_No);
            fldLen += 3;
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "ECR RCPT NO: ";
            fldLen += 13;
            dbgHdr += Bytes2String(inp.ECR_Recpt_No);
            fldLen += 10;
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "TXN AMOUNT: ";
            fldLen += 12;
            dbgHdr += Bytes2String(inp.Trans_Amt);
            fldLen += 12;
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "ADD FIELD1: ";
            fldLen += 12;
            int tmpLn = fn.StrLn(inp.addfield1, 0, InputData.S_addfield);
            if (tmpLn > 0)
            {
                dbgHdr += Bytes2String(inp.addfield1, 0, tmpLn);
                fldLen += tmpLn;
            }
            else
            {
                dbgHdr += "NONE";
                fldLen += 4;
            }
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "ADD FIELD2: ";
            fldLen += 12;
            tmpLn = fn.StrLn(inp.addfield2, 0, InputData.S_addfield);
            if (tmpLn > 0)
            {
                dbgHdr += Bytes2String(inp.addfield2, 0, tmpLn);
                fldLen += tmpLn;
            }
            else
            {
                dbgHdr += "NONE";
                fldLen += 4;
            }
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "ADD FIELD3: ";
            fldLen += 12;
            tmpLn = fn.StrLn(inp.addfield3, 0, InputData.S_addfield);
            if (tmpLn > 0)
            {
                dbgHdr += Bytes2String(inp.addfield3, 0, tmpLn);
                fldLen += tmpLn;
            }
            else
            {
                dbgHdr += "NONE";
                fldLen += 4;
            }
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "ADD FIELD4: ";
            fldLen += 12;
            tmpLn = fn.StrLn(inp.addfield4, 0, InputData.S_addfield);
            if (tmpLn > 0)
            {
                dbgHdr += Bytes2String(inp.addfield4, 0, tmpLn);
                fldLen += tmpLn;
            }
            else
            {
                dbgHdr += "NONE";
                fldLen += 4;
            }
            dbgHdr += "; ";
            fldLen += 2;
            dbgHdr += "ADD FIELD5: ";
            fldLen += 12;
            tmpLn = fn.StrLn(inp.addfield5, 0, InputData.S_addfield);
            if (tmpLn > 0)
            {
                dbgHdr += Bytes2String(inp.addfield5, 0, tmpLn);
                fldLen += tmpLn;
            }
            else
            {
                dbgHdr += "NONE";
                fldLen += 4;
            }
            dbgHdr += "; ";
            fldLen += 2;
            return dbgHdr;
        }
        // =================================
        // PERFORM CHECK DEVICE - FOR SOFTICKETS
        // =================================
        public byte[] checkDevice2(String ipaddressOrPort)
        {
            bool retStatus = false;
            byte[] bfrPtr = new byte[16];
            try
            {
                SetComms(1, ipaddressOrPort);
                retStatus = checkDeviceFn(out bfrPtr);
            }
            catch (Exception)
            {
            }
            if (!retStatus)
                return null;
            return bfrPtr;
        }
        // =================================
        // PERFORM CHECK DEVICE - FOR SOFTICKETS - USING BT
        // =================================
        public byte[] checkDevice3(String ipaddressOrPort)
        {
            bool retStatus = false;
            byte[] bfrPtr = new byte[16];
            try
            {
                SetComms(1, ipaddressOrPort);
                retStatus = checkDeviceFn2(out bfrPtr);
            }
            catch (Exception)
            {
            }
            if (!retStatus)
                return null;
            return bfrPtr;
        }
        // =================================
        // mirror message
        // =================================
        public static String mirrorMessage()
        {
            return MIRROR_MSG;
        }

        /// <summary>
        /// Returns the same status text after ConvertToEasternArabicNumerals.
        /// </summary>
        public static string mirrorMessageArabic()
        {
            return fn.ConvertToEasternArabicNumerals(MIRROR_MSG);
        }

        /// <summary>
        /// Builds a four-byte frame: STX, 0x18, ETX, then the LRC of bytes 1 and 2. It writes the
        /// frame on the shared connection without opening it, with logging off and no log path.
        /// Nothing is sent when comms is null, and the write result is ignored.
        /// </summary>
        public static void sendCancel()
        {
            byte[] cmd = new byte[4];
            fn.ClrIt(cmd, 0, cmd.Length); fn.MoveIt(cmd, "\x02\x18" + "\x03", 0, 0, 3); cmd[3] = fn.CalcLRC(cmd, 1, 2);
            if (comms != null)
            {
                comms.SendData(0, "", cmd, 4);
            }
        }

        /// <summary>
        /// Sends a four-byte probe with its LRC and allows up to 10 failed attempts (count 0 to 9).
        /// The first reply that starts with 0x06 returns true: 17 bytes give the TID from bytes 1
        /// to 16, and 19 bytes add the type at byte 17 and the flags at byte 18. Other lengths give
        /// "TID UNAVAILABLE ". For Bluetooth the connection is left open, and otherwise it is
        /// closed.
        /// </summary>
        public Boolean checkDeviceFn(out byte[] tid)
        {
            int count = 0;
            int maxRetryCount = 9;
            byte[] cmd = new byte[4]; //SCRIPT TO CHECK IF TERMINAL CAN BE CONNECTED TO
            byte[] cmd2 = new byte[60];
            byte[] fContent = new byte[2048];
            tid = String2Bytes("TID UNAVAILABLE ");
            if (!System.IO.Directory.Exists("Logs"))
            {
                System.IO.Directory.CreateDirectory("Logs");
            }
            if (!System.IO.File.Exists(szOutFile))
            {
                System.IO.File.WriteAllText(szOutFile, ECRLIB_VER + "\n");
            }
            int resp_len = -1;
            fn.ClrIt(cmd, 0, cmd.Length); fn.MoveIt(cmd, "\x02\x0B" + "\x03", 0, 0, 3); cmd[3] = fn.CalcLRC(cmd, 1, 2);
            logging.WriteLog_1(log, "#=============== CustomDLL: ver-20200121_CW00002 =============#", szOutFile);
            // Clears the prompt text so pollers do not show text left from an earlier transaction.
            MIRROR_MSG = "";
            if (comms.OpenConnection(log, szOutFile) != 1)
            {
                comms.CloseConnection(log, szOutFile, 0);
                return false;
            }
            // Same one-minute Bluetooth wait as Start_Send. Here failure returns false without
            // closing the connection.
            if (commsType == COMMS_BT)
            {
                int btConnWaitTimeOut = 0;
                btConnStatus = comms.getBtConnStatus();
                while (!btConnStatus)
                {
                    btConnStatus = comms.getBtConnStatus();
                    Thread.Sleep(1000);
                    btConnWaitTimeOut++;
                    if (btConnWaitTimeOut >= 60)
                    {
                        break;
                    }
                }
                btConnStatus = comms.getBtConnStatus();
                if (!btConnStatus)
                {
                    logging.WriteLog_1(log, "BT CONNECTION FAILED", szOutFile);
                    return false;
                }
            }
            while (true)
            {
                if (count > maxRetryCount)
                {
                    comms.CloseConnection(log, szOutFile, 1);
                    return false;
                }
                logging.WriteLog_1(log, "CHECK DEVICE ATTEMPT - " + count, szOutFile);
                if (comms.SendData(log, szOutFile, cmd, 4) != 4)
                {
                    logging.WriteLog_1(log, "CHKDEVICE WRITE FAILED", szOutFile);
                    if (count > maxRetryCount)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        return false;
                    }
                    count++;
                    continue;
                }
                logging.WriteLog_1(log, "CHKDEVICE SCRIPT WRITE OK", szOutFile);
                // Uses the same short read as the start-command acknowledgement in Start_Send.
                resp_len = comms.ReadData(log, szOutFile, out fContent, 3, 0);
                if (resp_len <= 0)
                {
                    logging.WriteLog_1(log, "CHKDEVICE READ FAILED", szOutFile);
                    if (count > maxRetryCount)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        return false;
                    }
                    count++;
                }
                else if (fContent[0] == 0x06)
                {
                    if (resp_len == 17)
                    {
                        fn.MoveIt(tid, fContent, 0, 1, 16);
                        logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID: " + Bytes2String(tid), szOutFile);
                    }
                    else if (resp_len == 19)
                    {
                        logging.WriteLog_1(log, "ECR TYPE RCVD: " + fContent[17] + ", DIRECT ENTRY: " + (((fContent[18] & 0x01) == 0x01) ? 1 : 0) + ", REST MODE: " + (((fContent[18] & 0x02) == 0x02) ? 1 : 0), szOutFile);
                        fn.MoveIt(tid, fContent, 0, 1, 16);
                        logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID: " + Bytes2String(tid), szOutFile);
                        // A type that differs from ecrType, or bit 0 of byte 18 set, triggers an
                        // eight-byte config frame: STX 0x16 0x01, a zero byte, ecrType at byte 4,
                        // two zero bytes, then the LRC of bytes 1 to 6 at byte 7.
                        if (((fContent[17]) != ecrType) || (((fContent[18]) & 0x01) == 0x01))
                        {
                            fn.ClrIt(cmd2, 0, cmd2.Length); fn.MoveIt(cmd2, "\x02\x16\x01", 0, 0, 3); cmd2[4] = (byte)ecrType; cmd2[7] = fn.CalcLRC(cmd2, 1, 6);
                            if (comms.SendData(log, szOutFile, cmd2, 8) != 8)
                            {
                                logging.WriteLog_1(log, "CHANGE CONFIG WRITE FAILED", szOutFile);
                                if (count > maxRetryCount)
                                {
                                    comms.CloseConnection(log, szOutFile, 1);
                                    return false;
                                }
                                count++;
                                continue;
                            }
                            fn.ClrIt(fContent, 0, fContent.Length);
                            resp_len = comms.ReadData(log, szOutFile, out fContent, 3, 0);
                            if (resp_len <= 0)
                            {
                                logging.WriteLog_1(log, "CHANGE CONFIG READ FAILED", szOutFile);
                                if (count > maxRetryCount)
                                {
                                    comms.CloseConnection(log, szOutFile, 1);
                                    return false;
                                }
                                count++;
                                // A failed config write or read counts as a failed attempt and
                                // sends the probe again. A reply that is not 0x06 still ends with
                                // true, because the method returns true once the first ACK
                                // arrives.
                                continue;
                            }
                            else if (fContent[0] == 0x06)
                            {
                                logging.WriteLog_1(log, "CHANGE CONFIG SUCCESS", szOutFile);
                            }
                        }
                    }
                    else
                    {
                        fn.MoveIt(tid, "TID UNAVAILABLE ", 0, 0, 16);
                        logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID absent", szOutFile);
                    }
                    if (commsType != COMMS_BT)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                    }
                    return true;
                }
                else
                {
                    logging.WriteLog_1(log, "CHKDEVICE RCV ACK FAILED - LEN(" + resp_len + ") ERR  ", szOutFile);
                    if (count > maxRetryCount)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        return false;
                    }
                    count++;
                    // Only replies that are not 0x06 pause for one second. Failed writes and reads
                    // retry without a pause.
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Identical to checkDeviceFn except for the 500 ms pause between writing the probe and
        /// reading its reply.
        /// </summary>
        public Boolean checkDeviceFn2(out byte[] tid)
        {
            int count = 0;
            int maxRetryCount = 9;
            byte[] cmd = new byte[4]; //SCRIPT TO CHECK IF TERMINAL CAN BE CONNECTED TO
            byte[] cmd2 = new byte[60];
            byte[] fContent = new byte[2048];
            tid = String2Bytes("TID UNAVAILABLE ");
            if (!System.IO.Directory.Exists("Logs"))
            {
                System.IO.Directory.CreateDirectory("Logs");
            }
            if (!System.IO.File.Exists(szOutFile))
            {
                System.IO.File.WriteAllText(szOutFile, ECRLIB_VER + "\n");
            }
            int resp_len = -1;
            fn.ClrIt(cmd, 0, cmd.Length); fn.MoveIt(cmd, "\x02\x0B" + "\x03", 0, 0, 3); cmd[3] = fn.CalcLRC(cmd, 1, 2);
            logging.WriteLog_1(log, "#=============== CustomDLL: ver-20200121_CW00002 =============#", szOutFile);
            MIRROR_MSG = "";
            if (comms.OpenConnection(log, szOutFile) != 1)
            {
                comms.CloseConnection(log, szOutFile, 0);
                return false;
            }
            if (commsType == COMMS_BT)
            {
                int btConnWaitTimeOut = 0;
                btConnStatus = comms.getBtConnStatus();
                while (!btConnStatus)
                {
                    btConnStatus = comms.getBtConnStatus();
                    Thread.Sleep(1000);
                    btConnWaitTimeOut++;
                    if (btConnWaitTimeOut >= 60)
                    {
                        break;
                    }
                }
                btConnStatus = comms.getBtConnStatus();
                if (!btConnStatus)
                {
                    logging.WriteLog_1(log, "BT CONNECTION FAILED", szOutFile);
                    return false;
                }
            }
            while (true)
            {
                if (count > maxRetryCount)
                {
                    comms.CloseConnection(log, szOutFile, 1);
                    return false;
                }
                logging.WriteLog_1(log, "CHECK DEVICE ATTEMPT - " + count, szOutFile);
                if (comms.SendData(log, szOutFile, cmd, 4) != 4)
                {
                    logging.WriteLog_1(log, "CHKDEVICE WRITE FAILED", szOutFile);
                    if (count > maxRetryCount)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        return false;
                    }
                    count++;
                    continue;
                }
                logging.WriteLog_1(log, "CHKDEVICE SCRIPT WRITE OK", szOutFile);
                Thread.Sleep(500);
                resp_len = comms.ReadData(log, szOutFile, out fContent, 3, 0);
                if (resp_len <= 0)
                {
                    logging.WriteLog_1(log, "CHKDEVICE READ FAILED", szOutFile);
                    if (count > maxRetryCount)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        return false;
                    }
                    count++;
                }
                else if (fContent[0] == 0x06)
                {
                    if (resp_len == 17)
                    {
                        fn.MoveIt(tid, fContent, 0, 1, 16);
                        logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID: " + Bytes2String(tid), szOutFile);
                    }
                    else if (resp_len == 19)
                    {
                        logging.WriteLog_1(log, "ECR TYPE RCVD: " + fContent[17] + ", DIRECT ENTRY: " + (((fContent[18] & 0x01) == 0x01) ? 1 : 0) + ", REST MODE: " + (((fContent[18] & 0x02) == 0x02) ? 1 : 0), szOutFile);
                        fn.MoveIt(tid, fContent, 0, 1, 16);
                        logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID: " + Bytes2String(tid), szOutFile);
                        if (((fContent[17]) != ecrType) || (((fContent[18]) & 0x01) == 0x01))
                        {
                            fn.ClrIt(cmd2, 0, cmd2.Length); fn.MoveIt(cmd2, "\x02\x16\x01", 0, 0, 3); cmd2[4] = (byte)ecrType; cmd2[7] = fn.CalcLRC(cmd2, 1, 6);
                            if (comms.SendData(log, szOutFile, cmd2, 8) != 8)
                            {
                                logging.WriteLog_1(log, "CHANGE CONFIG WRITE FAILED", szOutFile);
                                if (count > maxRetryCount)
                                {
                                    comms.CloseConnection(log, szOutFile, 1);
                                    return false;
                                }
                                count++;
                                continue;
                            }
                            fn.ClrIt(fContent, 0, fContent.Length);
                            resp_len = comms.ReadData(log, szOutFile, out fContent, 3, 0);
                            if (resp_len <= 0)
                            {
                                logging.WriteLog_1(log, "CHANGE CONFIG READ FAILED", szOutFile);
                                if (count > maxRetryCount)
                                {
                                    comms.CloseConnection(log, szOutFile, 1);
                                    return false;
                                }
                                count++;
                                continue;
                            }
                            else if (fContent[0] == 0x06)
                            {
                                logging.WriteLog_1(log, "CHANGE CONFIG SUCCESS", szOutFile);
                            }
                        }
                    }
                    else
                    {
                        fn.MoveIt(tid, "TID UNAVAILABLE ", 0, 0, 16);
                        logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID absent", szOutFile);
                    }
                    if (commsType != COMMS_BT)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                    }
                    return true;
                }
                else
                {
                    logging.WriteLog_1(log, "CHKDEVICE RCV ACK FAILED - LEN(" + resp_len + ") ERR  ", szOutFile);
                    if (count > maxRetryCount)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        return false;
                    }
                    count++;
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Encodes with ASCII, so any character outside ASCII becomes '?'.
        /// </summary>
        private static byte[] String2Bytes(String s)
        {
            return System.Text.Encoding.ASCII.GetBytes(s);
        }
        /// <summary>
        /// Decodes the whole array, including any trailing zero bytes.
        /// </summary>
        private static String Bytes2String(byte[] b)
        {
            return System.Text.Encoding.ASCII.GetString(b);
        }
        private static String Bytes2String(byte[] b, int pos, int ln)
        {
            return System.Text.Encoding.ASCII.GetString(b, pos, ln);
        }
        /// <summary>
        /// Returns the cached value from the timer or the last wait loop, not a fresh query.
        /// getBtConnStatus2 asks the connection directly.
        /// </summary>
        public Boolean getBtConnStatus()
        {
            return btConnStatus;
        }
        /// <summary>
        /// Created when the type is initialised and shared by all instances. It does not run until
        /// SetComms starts it.
        /// </summary>
        private static System.Timers.Timer btConnTmr =new System.Timers.Timer();

        /// <summary>
        /// Asks the current connection directly and returns 0 when SetComms has never created one.
        /// </summary>
        public int getBtConnStatus2()
        {
            if (comms != null)
            {
                return comms.getBtConnStatus2();
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Closes the connection only when the current one is Bluetooth. Serial and TCP connections
        /// are left as they are.
        /// </summary>
        public void BtDisconnect()
        {
            if (comms != null && COMMS_BT == comms.GetCommsType())
            {
                comms.CloseConnection(log, szOutFile, 0);
            }
        }
        /// <summary>
        /// Calls SetComms with logging on, then opens the link only if the resulting connection is
        /// Bluetooth. A valid COM or IP destination still replaces the shared connection but opens
        /// nothing.
        /// </summary>
        public void BtConnect(String cm)
        {
            SetComms(1, cm);
            if (comms != null && COMMS_BT == comms.GetCommsType())
            {
                System.IO.Directory.CreateDirectory("Logs");
                comms.OpenConnection(log, szOutFile);
            }
        }
    }
}
