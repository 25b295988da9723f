// A plain stand-in for the data logger (a device, which can't be had here): a console program that
// answers the USB frames of ../shared/protocol.md on a serial port, and/or sends the Wi-Fi realtime
// messages over TCP, until it is stopped (Ctrl+C).
// Usage: Device [serial port] [--records N] [--period ms] [--tcp-server PORT | --tcp-client PORT] [--address A]
//   --records     log records filled at start (default 40)
//   --period      real-time event period in ms (default: the sampling period)
//   --tcp-server  listen on A:PORT for the window's TCP CLIENT, one connection after another
//   --tcp-client  connect to the window's TCP SERVER at A:PORT, again after a pause when it fails
//   --address     address to bind or connect to (default 127.0.0.1)
using System;
using System.Threading;
using torbedex.Stubs.Device;

class Program
{
    static int Main(string[] args)
    {
        string serialPort = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : null;
        int records = 40;
        int period = 0;
        int tcpServer = 0;
        int tcpClient = 0;
        string address = "127.0.0.1";
        for (int i = serialPort == null ? 0 : 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--records") records = int.Parse(args[i + 1]);
            else if (args[i] == "--period") period = int.Parse(args[i + 1]);
            else if (args[i] == "--tcp-server") tcpServer = int.Parse(args[i + 1]);
            else if (args[i] == "--tcp-client") tcpClient = int.Parse(args[i + 1]);
            else if (args[i] == "--address") address = args[i + 1];
        }
        if (serialPort == null && tcpServer == 0 && tcpClient == 0)
        {
            Console.Error.WriteLine("Usage: Device [serial port] [--records N] [--period ms] [--tcp-server PORT | --tcp-client PORT] [--address A]");
            return 2;
        }

        // The serial port is only opened by Start, so without one a placeholder name is harmless.
        SimulatedDevice device = new SimulatedDevice(serialPort ?? "none", records, period);
        if (serialPort != null)
        {
            device.Start();
            Console.WriteLine("Device stand-in on " + serialPort);
        }
        if (tcpServer > 0)
        {
            Console.WriteLine("Device stand-in TCP server on " + address + ":" + tcpServer);
            TcpRealtimeSender.Serve(device, address, tcpServer);
        }
        else if (tcpClient > 0)
        {
            Console.WriteLine("Device stand-in TCP client to " + address + ":" + tcpClient);
            TcpRealtimeSender.Connect(device, address, tcpClient);
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
