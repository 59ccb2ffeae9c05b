// Replacement of the maker's TuningLibrary (not to be had): the link to a device on a serial port or
// a TCP socket. It speaks this byte protocol, which stubs/Device serves:
//   The PC sends a request byte and its arguments. The device answers each request with a block:
//   a 4-byte little-endian length, then that many bytes.
//     1 read product table                 -> the product table (layout in SharedDeviceMethods)
//     2 read setup table                   -> the setup table, 2047 bytes
//     3 read real-time table, n (1 byte)   -> n live values
//     4 read limit table                   -> triples (table ID, min, max) ending 250, 250, 250
//     5 write, command type (1 byte), block -> one byte, the block's first byte, when it was taken;
//                                              nothing when it was not
// A read that fails or times out gives null.
using System;
using System.Configuration;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Factories.ConnectionFactory
{
    public class ConnectionFactory
    {
        public const byte ReadProductRequest = 1, ReadSetupRequest = 2, ReadRealTimeRequest = 3, ReadLimitRequest = 4, WriteRequest = 5;
        public const int SetupTableLength = 2047, BaudRate = 115200;
        const int Timeout = 2000, BluetoothChunk = 64;

        readonly string host;
        readonly int port;

        public SerialPort SerialPort { get; private set; }
        public Socket Socket { get; private set; }
        public bool IsSerial { get { return SerialPort != null; } }

        public ConnectionFactory(string portName)
        {
            SerialPort = new SerialPort(portName, BaudRate) { ReadTimeout = Timeout, WriteTimeout = Timeout };
            Reopen();
        }

        /// <summary>The appSettings key "DeviceHost", where set, takes the place of the host given.</summary>
        public ConnectionFactory(string host, int port)
        {
            this.host = ConfigurationManager.AppSettings["DeviceHost"] ?? host;
            this.port = port;
            Reopen();
        }

        public void Reopen()
        {
            Disconnect();
            try
            {
                if (IsSerial)
                {
                    SerialPort.Open();
                    return;
                }
                Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = Timeout, SendTimeout = Timeout };
                IAsyncResult connecting = Socket.BeginConnect(host, port, null, null);
                if (connecting.AsyncWaitHandle.WaitOne(Timeout)) Socket.EndConnect(connecting);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("The device connection could not be opened. Error: " + ex.Message);
            }
        }

        public void Disconnect()
        {
            if (IsSerial)
            {
                if (SerialPort.IsOpen) SerialPort.Close();
            }
            else if (Socket != null)
            {
                Socket.Close();
            }
        }

        public byte[] ReadProductTable()
        {
            return Request(new[] { ReadProductRequest }, 0);
        }

        public byte[] ReadSetupDataTable()
        {
            return Request(new[] { ReadSetupRequest }, 0);
        }

        public byte[] ReadRealTimeTable(int count)
        {
            return Request(new[] { ReadRealTimeRequest, (byte)count }, 0);
        }

        public byte[] ReadLimitTable()
        {
            return Request(new[] { ReadLimitRequest }, 0);
        }

        /// <summary>
        /// Sends the command's data and gives the device's reply. A Bluetooth link takes the request
        /// in small pieces, with the delay (ms) between them.
        /// </summary>
        public byte[] WriteToSerial(Command command, bool bluetooth, int delay)
        {
            var request = new MemoryStream();
            request.WriteByte(WriteRequest);
            request.WriteByte((byte)command.Type);
            WriteBlock(request, command.CommandData);
            return Request(request.ToArray(), bluetooth ? delay : 0);
        }

        byte[] Request(byte[] request, int delay)
        {
            lock (this)
            {
                try
                {
                    Stream stream = IsSerial ? SerialPort.BaseStream : new NetworkStream(Socket);
                    if (IsSerial) SerialPort.DiscardInBuffer();
                    else while (Socket.Available > 0) stream.ReadByte();
                    int chunk = delay > 0 ? BluetoothChunk : request.Length;
                    for (int sent = 0; sent < request.Length; sent += chunk)
                    {
                        stream.Write(request, sent, Math.Min(chunk, request.Length - sent));
                        if (delay > 0) Thread.Sleep(delay);
                    }
                    return ReadBlock(stream);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public static void WriteBlock(Stream stream, byte[] data)
        {
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }

        public static byte[] ReadBlock(Stream stream)
        {
            return ReadExactly(stream, BitConverter.ToInt32(ReadExactly(stream, 4), 0));
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(data, read, count - read)) == 0) throw new EndOfStreamException();
            }
            return data;
        }
    }
}
