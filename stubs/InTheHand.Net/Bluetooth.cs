// Stand-in for 32feet.NET's Bluetooth classes (InTheHand.Net), which NuGet does not serve:
// only the members that ECRLIB's Comms.cs calls. The devices in range are those that the
// setting BLUETOOTH_DEVICES lists as ADDRESS=host:port, comma-separated; a connection to a
// device is a TCP stream to its host:port.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        readonly ulong address;

        public BluetoothAddress(string address)
        {
            this.address = ulong.Parse(address.Replace(":", ""), NumberStyles.HexNumber);
        }

        // 12 hex digits in capitals, without colons
        public override string ToString()
        {
            return address.ToString("X12");
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string hostPort)
        {
            DeviceAddress = address;
            HostPort = hostPort;
        }

        public BluetoothAddress DeviceAddress { get; }
        internal string HostPort { get; }

        // whether the stream to this device was open when last refreshed
        public bool Connected { get; private set; }

        public void Refresh()
        {
            TcpClient link;
            lock (InTheHand.Net.Sockets.BluetoothClient.Links)
            {
                // Connected here counts only streams opened through this stub's BluetoothClient
                // and not yet closed, unlike 32feet, where the value comes from the operating
                // system's record of the device.
                Connected = InTheHand.Net.Sockets.BluetoothClient.Links.TryGetValue(DeviceAddress.ToString(), out link) && link.Connected;
            }
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        // the open streams, by device address
        internal static readonly Dictionary<string, TcpClient> Links = new Dictionary<string, TcpClient>();
        TcpClient link;

        public bool Connected
        {
            get { return link != null && link.Connected; }
        }

        public BluetoothEndPoint RemoteEndPoint { get; private set; }

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            string setting = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES") ?? "";
            foreach (string device in setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parts = device.Split('=');
                devices.Add(new BluetoothDeviceInfo(new BluetoothAddress(parts[0]), parts[1]));
            }
            return devices.ToArray();
        }

        /// <summary>
        /// The service Guid is ignored here: 32feet connects to the RFCOMM service with that UUID
        /// on the device, while this stub opens a TCP stream to the host:port listed for the
        /// address.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            BluetoothDeviceInfo device = Array.Find(DiscoverDevices(), d => d.DeviceAddress.ToString() == address.ToString());
            if (device == null)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            int colon = device.HostPort.LastIndexOf(':');
            link = new TcpClient(device.HostPort.Substring(0, colon), int.Parse(device.HostPort.Substring(colon + 1)));
            RemoteEndPoint = new BluetoothEndPoint(address);
            lock (Links)
            {
                Links[address.ToString()] = link;
            }
        }

        public NetworkStream GetStream()
        {
            return link.GetStream();
        }

        public void Close()
        {
            if (link != null)
            {
                lock (Links)
                {
                    Links.Remove(RemoteEndPoint.Address.ToString());
                }
                link.Close();
                link = null;
            }
        }
    }
}
