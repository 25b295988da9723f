// A plain stand-in for the data logger (a device, which can't be had here): a console program that
// answers the USB frames of ../shared/protocol.md on a serial port until it is stopped (Ctrl+C).
// Usage: Device <serial port> [--records N] [--period ms]
//   --records  log records filled at start (default 40)
//   --period   real-time event period in ms (default: the sampling period)
using System;
using System.Threading;
using torbedex.Stubs.Device;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: Device <serial port> [--records N] [--period ms]");
            return 2;
        }

        int records = 40;
        int period = 0;
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--records") records = int.Parse(args[i + 1]);
            else if (args[i] == "--period") period = int.Parse(args[i + 1]);
        }

        SimulatedDevice device = new SimulatedDevice(args[0], records, period);
        device.Start();
        Console.WriteLine("Device stand-in on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
