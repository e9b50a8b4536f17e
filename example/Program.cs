// A point-of-sale program's use of ECRLIB: check the terminal, then a purchase.
// dotnet run --project example -- <COM name | IP | Bluetooth address> <amount in halalas>
using System;
using System.Text;
using System.Threading;
using dotNET_ECRLIB;

class Program
{
    // ECRLIB hands the fields to its native part, which reads each up to its first 0 byte
    static byte[] Field(string text)
    {
        return Encoding.ASCII.GetBytes(text + "\0");
    }

    static void Main(string[] args)
    {
        string link = args[0];
        // A 17-character link that holds a colon, as in 00:11:22:33:44:55, is taken for a
        // Bluetooth address; any other text goes to checkDevice2 as a COM name or IP address.
        bool bluetooth = link.Length == 17 && link.Contains(':');
        ECRLIB ecr = ECRLIB.GetInstance();
        byte[] tid;
        if (bluetooth)
        {
            ecr.BtConnect(link);
            tid = ecr.checkDevice3(link);
        }
        else
        {
            tid = ecr.checkDevice2(link);
        }
        if (tid == null)
        {
            Console.WriteLine("NO TERMINAL ANSWERS AT " + link);
            if (bluetooth)
            {
                ecr.BtDisconnect();
            }
            return;
        }
        Console.WriteLine("TID: " + Encoding.ASCII.GetString(tid));

        byte[] response = null;
        // The clock gives the receipt number, so 14:05:09 becomes receipt 140509.
        string receipt = DateTime.Now.ToString("HHmmss");
        // The purchase blocks, so it runs on its own thread while this thread shows the terminal's
        // messages; response is set there and read only once that thread has ended.
        Thread purchase = new Thread(() => response = ecr.StartAUCECRTran(Field("PUR"), Field("1"), Field(receipt), Field(args[1]), Field("E"), null, null, null, null, link, 1));
        purchase.Start();
        Console.WriteLine("PURCHASE OF " + args[1] + " HALALAS, RECEIPT " + receipt + " (type a line to cancel)");
        // As a background thread, an unanswered ReadLine does not keep the process running after
        // Main returns.
        new Thread(() =>
        {
            if (Console.ReadLine() != null)
            {
                ECRLIB.sendCancel();
            }
        }) { IsBackground = true }.Start();
        string shown = "";
        while (true)
        {
            // IsAlive is read before the message, so a message posted just before the purchase
            // ended is still printed before the loop stops.
            bool running = purchase.IsAlive;
            string message = ECRLIB.mirrorMessage();
            if (message != shown)
            {
                Console.WriteLine("TERMINAL: " + message.Trim() + " | " + ECRLIB.mirrorMessageArabic().Trim());
                shown = message;
            }
            if (!running)
            {
                break;
            }
            Thread.Sleep(100);
        }
        Console.WriteLine("RESPONSE: " + Encoding.ASCII.GetString(response).TrimEnd('\0'));
        if (bluetooth)
        {
            Console.WriteLine("BLUETOOTH STATUS: " + ecr.getBtConnStatus2());
            ecr.BtDisconnect();
        }
    }
}
