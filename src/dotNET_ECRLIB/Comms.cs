/*
 * Wraps one link to a payment device over a serial port, a TCP socket or a Bluetooth RFCOMM
 * client, chosen by the type given to the constructor; open, send, read and close each branch on
 * that type. Each call catches its own exceptions, logs them through Logging and reports through
 * an int return value. All Bluetooth state is static, so every instance shares it. A two-second
 * timer polls that link, gets the stream once it is connected and tears it down when it drops.
 * OpenConnection must run before SendData or ReadData, and for Bluetooth data only flows after a
 * poll has set btStream.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Timers;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Net;
using System.Net.Sockets;

namespace dotNET_ECRLIB
{
    class Comms
    {
        /// <summary>
        /// Values the constructor's type argument is compared against; any other value makes every
        /// method do nothing and return its failure value.
        /// </summary>
        const int COMMS_SERIAL = 1;
        const int COMMS_TCP = 2;
        const int COMMS_BT = 3;

        int COMMS_TYPE = -1;
        string COMMS_DEST = "";
        /// <summary>
        /// Static, so closing or replacing the client from one instance affects all instances.
        /// </summary>
        static BluetoothClient bluetoothClient = null;
        /// <summary>
        /// Filled by the first discovery and never cleared in this class, so devices that appear
        /// later are not seen.
        /// </summary>
        static BluetoothDeviceInfo[] btDevices = null;
        static BluetoothDeviceInfo btSelectedDevice = null;
        static NetworkStream btStream = null;
        static string UUID_STR = "9252ba3c-a80d-4d64-940e-c4a7ed17f6bc";
        /// <summary>
        /// Service id passed to Connect for the RFCOMM channel.
        /// </summary>
        Guid BT_GUID = Guid.Parse(UUID_STR);
        /// <summary>
        /// One timer for the whole process, reconfigured by every constructor.
        /// </summary>
        static System.Timers.Timer btConnTmr = new System.Timers.Timer();
        static ElapsedEventHandler btConnTmrHandler = null; // the newest Comms' poll: one on the shared timer

        bool btConnStatus;
        /// <summary>
        /// Written only from OpenConnection, CloseConnection and the poll; btConnStatus is true
        /// exactly when the poll sets this to 2.
        /// </summary>
        int btConnStatus2; // 1=BT. SEARCHING, 2=BT. CONNECTED, 3=BT. DISCONNECTING, 4=BT. NOT CONNECTED
        Logging logging;
        SerialPort serialPort;
        IPAddress ipAddress;
        IPEndPoint remoteEP;
        Socket clientSocket;

        public Comms(int type, string dest, Logging lg)
        {
            COMMS_TYPE = type;
            COMMS_DEST = dest;
            logging = lg;
            // The poll starts for every comms type; with no Bluetooth client it just reports 4.
            btConnTmr.Interval = 2000;
            // With no synchronizing object, Elapsed runs on a thread-pool thread, so the status
            // fields change on a thread other than the caller's.
            btConnTmr.SynchronizingObject = null;
            // Unhooking the previous handler means an older instance's status fields stop being
            // updated once a newer instance is built.
            btConnTmr.Elapsed -= btConnTmrHandler;
            btConnTmrHandler = btConnTmr_Elapsed;
            btConnTmr.Elapsed += btConnTmrHandler;
            btConnTmr.Start();
            if (type == COMMS_BT && bluetoothClient == null) { bluetoothClient = new BluetoothClient(); }
        }

        void btConnTmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped while it works so a slow Refresh or GetStream cannot overlap the next tick;
            // restarted at the end with the chosen interval.
            btConnTmr.Stop();

            // Polls every 2 s while down and every 5 s once connected.
            int tm = 2000;

            // Refresh updates the cached device's Connected flag used below.
            if (btSelectedDevice != null) btSelectedDevice.Refresh();
            // Connected only when both the client and the selected device report it.
            if (bluetoothClient == null) { btConnStatus = false; btConnStatus2 = 4; }
            else if (bluetoothClient.Connected && btSelectedDevice.Connected)
            {
                // The stream is fetched once and reused until a disconnect clears it.
                if (btStream == null) btStream = bluetoothClient.GetStream();
                btConnStatus = true;
                btConnStatus2 = 2;
                tm = 5000;
            }
            else
            {
                // The client is dropped only if a stream had been obtained, so a client that never
                // finished connecting is left for OpenConnection to use.
                if (btStream != null) { btStream.Close(); btStream = null; bluetoothClient.Close(); bluetoothClient = null; } // To Enable BT On Next Connection Poll
                btConnStatus = false;
                btConnStatus2 = 4;
            }

            btConnTmr.Interval = tm;
            btConnTmr.Start();
        }

        byte[] String2Bytes(string s)
        {
            // Characters outside ASCII are encoded as '?'.
            return Encoding.ASCII.GetBytes(s);
        }

        public int OpenConnection(int log, string fname) // RETURNS 1=success, 0=Error
        {
            int nRet = 0;

            // The log and fname arguments are only handed on to WriteLog_1.
            if (COMMS_TYPE == COMMS_SERIAL)
            {
                try
                {
                    serialPort = new SerialPort();
                    serialPort.PortName = COMMS_DEST;
                    // Fixed 19200 baud, 8 data bits, no parity, one stop bit, no handshake;
                    // ReadData overwrites the read timeout on each call.
                    serialPort.BaudRate = 19200;
                    serialPort.Parity = Parity.None;
                    serialPort.DataBits = 8;
                    serialPort.StopBits = StopBits.One;
                    serialPort.Handshake = Handshake.None;
                    serialPort.ReadTimeout = 500;
                    serialPort.WriteTimeout = 500;
                    serialPort.Open();
                    nRet = 1;
                }
                catch (Exception ex) // SERIAL PORT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_TCP)
            {
                try
                {
                    // The destination must be a literal IP address, because a host name makes
                    // Parse throw and the method return 0. The port is always 2000.
                    ipAddress = IPAddress.Parse(COMMS_DEST);
                    remoteEP = new IPEndPoint(ipAddress, 2000);
                    clientSocket = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    clientSocket.Connect(remoteEP);
                    nRet = 1;
                }
                catch (Exception ex) // TCP ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_BT)
            {
                try
                {
                    if (bluetoothClient == null) bluetoothClient = new BluetoothClient(); // DO NOT HAVE IT ACTIVE ON EVERY POLL

                    // Turns "00:11:22:33:44:55" into "001122334455" to compare with the address
                    // strings below; the comparison is case-sensitive.
                    string bt_mac_addr = COMMS_DEST.Replace(":", "");

                    bool alreadyConn = false;
                    if (bluetoothClient.Connected)
                    {
                        // Same address means the link is reused. A different one closes the
                        // client, replaces it and drops the old stream.
                        if (bluetoothClient.RemoteEndPoint.Address.ToString() == bt_mac_addr) alreadyConn = true;
                        else { bluetoothClient.Close(); bluetoothClient = new BluetoothClient(); btStream = null; }
                    }

                    if (!alreadyConn)
                    {
                        // The poll later moves this to 2 or 4.
                        btConnStatus2 = 1;
                        // Discovery blocks and runs once per process; its result is cached in the
                        // static array.
                        if (btDevices == null) btDevices = bluetoothClient.DiscoverDevices();
                        // Check For Required Paired Device
                        for (int i = 0; i < btDevices.Length; i++)
                        {
                            // nRet is set only on a match, so a device that was not found returns
                            // 0 with no log entry. A failed Connect throws and is logged by the
                            // catch.
                            if (btDevices[i].DeviceAddress.ToString() == bt_mac_addr)
                            {
                                btSelectedDevice = btDevices[i];
                                // No stream is opened here. The poll fetches it, so a SendData
                                // right after opening can still find btStream null and return 0.
                                bluetoothClient.Connect(btDevices[i].DeviceAddress, BT_GUID);
                                nRet = 1;
                            }
                        }
                    }
                    else nRet = 1;

                }
                catch (Exception ex) // BT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }

            // Failures were already logged by the catch blocks, so only success is logged here.
            if (nRet == 1) logging.WriteLog_1(log, "OPEN CONNECTION FOR " + COMMS_DEST + ": SUCCESS", fname);
            return nRet;
        }

        public int SendData(int log, string fname, byte[] buf, int ln)
        {
            int nRet = 0;
            
            if (COMMS_TYPE == COMMS_SERIAL)
            {
                try
                {
                    // Reopens the port if it was closed between calls.
                    if (!serialPort.IsOpen) serialPort.Open();
                    if (serialPort != null) { serialPort.Write(buf, 0, ln); nRet = (ln); }
                }
                catch (Exception ex) // SERIAL PORT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_TCP)
            {
                try
                {
                    // Returns the count Send reports, which becomes the method's result.
                    if (clientSocket != null) nRet = clientSocket.Send(buf, ln, SocketFlags.None);
                }
                catch (Exception ex) // TCP ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_BT)
            {
                try
                {
                    // Writes only once the poll has fetched the stream; otherwise nRet stays 0.
                    if (btStream != null) { btStream.Write(buf, 0, ln); nRet = (ln); }
                }
                catch (Exception ex) // BT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }

            // A zero-length send also leaves nRet at 0 and is logged as an error.
            if (nRet <= 0) logging.WriteLog_1(log, "SEND DATA ERROR FOR " + COMMS_DEST + " ", fname);
            return nRet;
        }

        public int ReadData(int log, string fname, out byte[] dta, int tout, int txnReqSent)
        {
            // A fresh 2048-byte buffer each call. dta points to it even on failure, so callers
            // must use the returned count.
            byte[] recBuf = new byte[2048];
            dta = recBuf;
            int np = -1;

            if (COMMS_TYPE == COMMS_SERIAL)
            {
                try
                {
                    // tout is in seconds, so tout = 5 gives 5000 ms. The half-second pause lets
                    // bytes build up, because one Read returns only what is already buffered.
                    if (serialPort != null) { serialPort.ReadTimeout = tout * 1000; Thread.Sleep(500); np = serialPort.Read(recBuf, 0, recBuf.Length); }
                }
                catch (Exception ex) // SERIAL PORT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_TCP)
            {
                try
                {
                    if (clientSocket != null) { clientSocket.ReceiveTimeout = tout * 1000; np = clientSocket.Receive(recBuf, recBuf.Length, SocketFlags.None); }
                }
                catch (Exception ex) // TCP ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_BT)
            {
                try
                {
                    // A single read, so a reply longer than one chunk needs further calls.
                    if (btStream != null) { btStream.ReadTimeout = tout * 1000; np = btStream.Read(recBuf, 0, recBuf.Length); }
                }
                catch (Exception ex) // BT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }

            // Logs on -1 (an exception or no link) and on 0 (the stream was closed by the peer).
            if (np <= 0) logging.WriteLog_1(log, "READ ERROR; DATA NOT RCVD " + COMMS_DEST + " ", fname);
            return np;
        }

        public int CloseConnection(int log, string fname, int skipBT)
        {
            int nRet = 0;

            if (COMMS_TYPE == COMMS_SERIAL)
            {
                try
                {
                    if (serialPort != null) { serialPort.Close(); serialPort = null; nRet = 1; }
                }
                catch (Exception ex) // SERIAL PORT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_TCP)
            {
                try
                {
                    if (clientSocket != null) { clientSocket.Close(); clientSocket = null; nRet = 1; }
                }
                catch (Exception ex) // TCP ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }
            else if (COMMS_TYPE == COMMS_BT && skipBT != 1)
            {
                try
                {
                    if (bluetoothClient != null)
                    {
                        // State 3 is visible only while the close runs and ends at 4; because the
                        // client is static, this disconnects every instance.
                        btConnStatus2 = 3;
                        if (btStream != null) { btStream.Close(); btStream = null; }
                        bluetoothClient.Close();
                        bluetoothClient = null;
                        nRet = 1;
                        btConnStatus2 = 4;
                    }
                }
                catch (Exception ex) // BT ERROR
                {
                    logging.WriteLog_1(log, ex.Message, fname);
                }
            }

            if (nRet == 1) logging.WriteLog_1(log, "CLOSE CONNECTION FOR " + COMMS_DEST + ": SUCCESS", fname);
            return nRet;
        }

        /// <summary>
        /// The poll writes these on a timer thread, so values may lag behind the link by up to one
        /// poll interval.
        /// </summary>
        public bool getBtConnStatus() { return btConnStatus; }
        public int getBtConnStatus2() { return btConnStatus2; }
        public int GetCommsType() { return COMMS_TYPE; }
        public string GetCommsDest() { return COMMS_DEST; }
    }
}
