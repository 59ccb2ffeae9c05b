// Stand-in for the tuning device (a plain replacement, not the device): serves the byte protocol
// written at the top of TuningLibrary's ConnectionFactory.cs, on the serial port named on the
// command line (a null-modem pair on Windows) or, given a number, on that loopback TCP port.
// Its product, setup and limit tables load from device.json beside it; the live values are
// computed on each read; a write of a whole setup table replaces the one it holds.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;

namespace Device
{
    public class DeviceStandIn
    {
        public byte[] ProductTable { get; set; }
        public byte[] SetupTable { get; set; }
        public byte[] LimitTable { get; set; }

        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Device.exe <serial port name | loopback TCP port>");
                return;
            }
            DeviceStandIn device = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.json"));
            int port;
            if (int.TryParse(args[0], out port))
            {
                device.ServeTcp(port);
                Console.WriteLine("Device serving on 127.0.0.1:" + port);
                Thread.Sleep(Timeout.Infinite);
            }
            using (var serialPort = new SerialPort(args[0], ConnectionFactory.BaudRate))
            {
                serialPort.Open();
                Console.WriteLine("Device serving on " + args[0]);
                while (true) device.Serve(serialPort.BaseStream);
            }
        }

        /// <summary>device.json holds the tables as JSON byte arrays (the setup table as base64).</summary>
        public static DeviceStandIn Load(string path)
        {
            return JsonConvert.DeserializeObject<DeviceStandIn>(File.ReadAllText(path));
        }

        /// <summary>Listens on the loopback port (0: any free one) and serves each client in turn.</summary>
        public TcpListener ServeTcp(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Serve(client.GetStream());
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>Answers requests until the stream ends.</summary>
        public void Serve(Stream stream)
        {
            try
            {
                for (int request; (request = stream.ReadByte()) >= 0;)
                {
                    byte[] reply = Answer((byte)request, stream);
                    if (reply != null) ConnectionFactory.WriteBlock(stream, reply);
                }
            }
            catch (IOException)
            {
            }
        }

        byte[] Answer(byte request, Stream stream)
        {
            switch (request)
            {
                case ConnectionFactory.ReadProductRequest: return ProductTable;
                case ConnectionFactory.ReadSetupRequest: return SetupTable;
                case ConnectionFactory.ReadRealTimeRequest: return RealTime(stream.ReadByte());
                case ConnectionFactory.ReadLimitRequest: return LimitTable;
                case ConnectionFactory.WriteRequest: return Write((CommandType)stream.ReadByte(), ConnectionFactory.ReadBlock(stream));
                default: return null;
            }
        }

        /// <summary>Slow waves around mid-range; battery near 13 V, the switches taking turns, no error code.</summary>
        static byte[] RealTime(int count)
        {
            double seconds = Environment.TickCount / 1000.0;
            byte[] values = Enumerable.Range(0, count).Select(i => (byte)(60 + 50 * Math.Sin(seconds / 3 + i))).ToArray();
            if (count < 15) return values;
            values[8] = (byte)(125 + values[8] % 10);
            values[11] = (byte)((int)seconds % 2);
            values[12] = (byte)(1 - values[11]);
            values[14] = 0;
            return values;
        }

        /// <summary>A firmware upload is taken as it is; any other write must carry a leading byte and a whole setup table.</summary>
        byte[] Write(CommandType type, byte[] data)
        {
            if (type != CommandType.FirmwareUpload)
            {
                if (data.Length != SetupTable.Length + 1) return new byte[0];
                SetupTable = data.Skip(1).ToArray();
            }
            return data.Take(1).ToArray();
        }
    }
}
