// Part of the plain stand-in for the data logger (a device, which can't be had here). It sends the
// Wi-Fi realtime messages of ../shared/protocol.md section 2 over TCP, once a second, from the
// stand-in's parameters and values; it is not the device's firmware.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using torbedex.Protocol;

namespace torbedex.Stubs.Device
{
    public static class TcpRealtimeSender
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Listens on the address and port (for the window's TCP client) and serves one connection
        /// after another.
        /// </summary>
        public static void Serve(SimulatedDevice device, string address, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Send(device, client);
                }
            }
        }

        /// <summary>
        /// Connects to the window's TCP server, and again a second after a refused or lost
        /// connection.
        /// </summary>
        public static void Connect(SimulatedDevice device, string address, int port)
        {
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient(address, port))
                    {
                        Send(device, client);
                    }
                }
                catch (SocketException)
                {
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// One realtime message a second, each followed by a newline, until a write fails. The
        /// timestamp is the stand-in clock's local wall-clock seconds since 1970.
        /// </summary>
        private static void Send(SimulatedDevice device, TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                for (long step = 1; ; step++)
                {
                    var message = new
                    {
                        type = "realtime",
                        device_id = device.Iot.DeviceId,
                        timestamp = (long)(device.Now - Epoch).TotalSeconds,
                        parameters = device.Settings.Parameters.Select(p =>
                        {
                            float value = SimulatedDevice.ValueAt(p, step);
                            return new
                            {
                                stream_id = p.CloudStreamId, name = p.Name, value, unit = p.Unit,
                                alarm = SimulatedDevice.StatusOf(p, value) != DeviceLogStatus.Normal,
                                normal_min = p.NormalMin, normal_max = p.NormalMax
                            };
                        })
                    };
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                    Thread.Sleep(1000);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
