// Stand-in for the card terminal (a device), not the real one: a console program on
// 127.0.0.1:2000 that answers the frames that ECRLIB.cs sends and reads, each connection
// on its own, and prints a line for each frame it gets and sends. It computes each response
// from the request, its counters and the clock.
// Usage: dotnet run --project stubs/Terminal -- <TID>
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Terminal
{
    class Program
    {
        static void Main(string[] args)
        {
            Device device = new Device(args.Length > 0 ? args[0] : "TERMINAL00000001");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 2000);
            listener.Start();
            Console.WriteLine("TERMINAL " + device.Tid + " LISTENING ON 127.0.0.1:2000");
            while (true)
            {
                Connection connection = new Connection(listener.AcceptSocket(), device);
                new Thread(connection.Serve) { IsBackground = true }.Start();
            }
        }
    }

    // what the terminal keeps across connections: its TID, its settings and its counter
    class Device
    {
        public readonly string Tid;
        public int EcrType = 5;
        public bool DirectEntry = true;
        int stan;

        public Device(string tid)
        {
            Tid = tid.PadRight(16).Substring(0, 16);
        }

        public int NextStan()
        {
            return Interlocked.Increment(ref stan);
        }
    }

    class Connection
    {
        const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15, FS = 0x1C;
        const int FRAME_GAP = 1500; // ms between a transaction's frames: ECRLIB reads one frame at a time

        readonly Socket socket;
        readonly Device device;
        readonly string name;
        int pushedBack = -1;
        byte[] unacked; // the last response or cancel reply, until the ECR ACKs it
        Thread transaction;
        volatile bool cancelled;

        public Connection(Socket socket, Device device)
        {
            this.socket = socket;
            this.device = device;
            name = socket.RemoteEndPoint.ToString();
        }

        public void Serve()
        {
            Log("CONNECTED");
            try
            {
                while (true)
                {
                    int b = Next(-1);
                    if (b == ACK)
                    {
                        Log("<- ACK");
                        unacked = null;
                    }
                    else if (b == NAK)
                    {
                        Log("<- NAK");
                    }
                    else if (b == STX)
                    {
                        Command(Next(-1));
                    }
                }
            }
            catch (Exception e)
            {
                Log("CLOSED (" + e.Message + ")");
            }
            cancelled = true;
            socket.Close();
        }

        void Command(int c)
        {
            if (c == 0x0F) // 02 0F 03 00 starts; 02 0F 03 alone asks for the last response again
            {
                Read(1);
                int next = Next(200);
                if (next == 0x00)
                {
                    Log("<- START");
                    Send(new byte[] { ACK }, "ACK");
                    return;
                }
                pushedBack = next;
                Log("<- SEND AGAIN");
                if (unacked != null)
                {
                    Send(unacked, "LAST RESPONSE AGAIN");
                }
                else
                {
                    Send(new byte[] { ACK }, "ACK");
                }
            }
            else if (c == 0x0B) // check device: 02 0B 03 08
            {
                Read(2);
                Log("<- CHECK DEVICE");
                byte[] reply = new byte[19];
                reply[0] = ACK;
                Encoding.ASCII.GetBytes(device.Tid, 0, 16, reply, 1);
                reply[17] = (byte)device.EcrType;
                reply[18] = (byte)(device.DirectEntry ? 0x01 : 0x00);
                Send(reply, "ACK TID " + device.Tid + " ECR TYPE " + device.EcrType + (device.DirectEntry ? " DIRECT ENTRY" : ""));
            }
            else if (c == 0x16) // change config: 02 16 01 00 TT 00 00 LRC
            {
                byte[] rest = Read(6);
                device.EcrType = rest[2];
                device.DirectEntry = false;
                Log("<- CHANGE CONFIG ECR TYPE " + rest[2]);
                Send(new byte[] { ACK }, "ACK");
            }
            else if (c == 0x18) // cancel: 02 18 03 1B
            {
                Read(2);
                Log("<- CANCEL");
                if (transaction != null && transaction.IsAlive)
                {
                    cancelled = true;
                }
                else
                {
                    Send(new byte[] { ACK }, "ACK");
                }
            }
            else
            {
                Request((byte)c);
            }
        }

        // 02 H1 H2 ID LLLL DATA 03 LRC
        void Request(byte h1)
        {
            byte[] head = new byte[9];
            head[0] = h1;
            Array.Copy(Read(8), 0, head, 1, 8);
            string id = Encoding.ASCII.GetString(head, 2, 3);
            string len = Encoding.ASCII.GetString(head, 5, 4);
            int dataLn;
            if (!int.TryParse(len, NumberStyles.None, CultureInfo.InvariantCulture, out dataLn))
            {
                Log("<- " + id + " REQUEST WITH A BAD LENGTH " + len);
                Send(new byte[] { NAK }, "NAK");
                return;
            }
            byte[] data = Read(dataLn);
            byte[] tail = Read(2);
            if (tail[0] != ETX || tail[1] != (byte)(Lrc(head) ^ Lrc(data) ^ ETX))
            {
                Log("<- " + id + " REQUEST WITH A WRONG LRC");
                Send(new byte[] { NAK }, "NAK");
                return;
            }
            Log("<- " + id + " REQUEST " + Encoding.ASCII.GetString(data).Replace((char)FS, '|'));
            Send(new byte[] { ACK }, "ACK");
            if (id == "RES" || id == "DOW")
            {
                return;
            }
            cancelled = false;
            transaction = new Thread(() => Run(head, id, data)) { IsBackground = true };
            transaction.Start();
        }

        // the card is read: mirror messages, then the response, or the cancel reply where the ECR cancelled
        void Run(byte[] head, string id, byte[] data)
        {
            try
            {
                string amount = (long.Parse(Encoding.ASCII.GetString(data, 13, 12)) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
                string[] messages = { "AMOUNT " + amount, "INSERT CARD", "PROCESSING" };
                foreach (string text in messages)
                {
                    Thread.Sleep(FRAME_GAP);
                    if (cancelled)
                    {
                        break;
                    }
                    Send(Frame(Encoding.ASCII.GetBytes("MSG\x11" + text.PadRight(30))), "MIRROR " + text);
                }
                Thread.Sleep(FRAME_GAP);
                if (cancelled)
                {
                    unacked = Frame(Concat(head, 0, 5, Encoding.ASCII.GetBytes("\x1C" + "CAN")));
                    Send(unacked, "CANCEL REPLY");
                    return;
                }
                int stan = device.NextStan();
                DateTime now = DateTime.Now;
                string fields = Encoding.ASCII.GetString(data, 0, 25) // ECR no, receipt no and amount as the request had them
                    + "000"
                    + ("588845******" + (stan % 10000).ToString("D4")).PadRight(20)
                    + now.AddYears(3).ToString("yyMM")
                    + "MADA".PadRight(10)
                    + ((stan * 7919 + now.Minute * 60 + now.Second) % 1000000).ToString("D6")
                    + now.ToString("MMdd") + now.ToString("HHmmss")
                    + stan.ToString("D12");
                unacked = Frame(Concat(head, 0, 2, Encoding.ASCII.GetBytes("RSP" + fields.Length.ToString("D4") + fields)));
                Send(unacked, "RESPONSE " + fields);
            }
            catch (Exception e)
            {
                Log(id + " ENDED (" + e.Message + ")");
            }
        }

        static byte[] Concat(byte[] a, int pos, int len, byte[] b)
        {
            byte[] buf = new byte[len + b.Length];
            Array.Copy(a, pos, buf, 0, len);
            Array.Copy(b, 0, buf, len, b.Length);
            return buf;
        }

        // STX body ETX LRC
        static byte[] Frame(byte[] body)
        {
            byte[] frame = new byte[body.Length + 3];
            frame[0] = STX;
            Array.Copy(body, 0, frame, 1, body.Length);
            frame[body.Length + 1] = ETX;
            frame[body.Length + 2] = (byte)(Lrc(body) ^ ETX);
            return frame;
        }

        static byte Lrc(byte[] buf)
        {
            byte lrc = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                lrc ^= buf[i];
            }
            return lrc;
        }

        void Send(byte[] bytes, string what)
        {
            lock (socket)
            {
                Log("-> " + what);
                socket.Send(bytes);
            }
        }

        // the next byte; -1 where none comes within timeoutMs (-1: wait as long as it takes)
        int Next(int timeoutMs)
        {
            if (pushedBack >= 0)
            {
                int b = pushedBack;
                pushedBack = -1;
                return b;
            }
            if (timeoutMs >= 0 && !socket.Poll(timeoutMs * 1000, SelectMode.SelectRead))
            {
                return -1;
            }
            byte[] one = new byte[1];
            if (socket.Receive(one) == 0)
            {
                throw new EndOfStreamException("the ECR closed the link");
            }
            return one[0];
        }

        byte[] Read(int n)
        {
            byte[] buf = new byte[n];
            for (int i = 0; i < n; i++)
            {
                buf[i] = (byte)Next(-1);
            }
            return buf;
        }

        void Log(string text)
        {
            Console.WriteLine(name + " " + text);
        }
    }
}
