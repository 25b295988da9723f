using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using torbedex.Protocol;
using torbedex.Stubs.Device;

namespace torbedex.Tests
{
    /// <summary>
    /// A socat pty pair with the device stand-in on one end and a ProtocolClient on the other, as
    /// MainWindow joins them: the client shares the port and its lock.
    /// </summary>
    sealed class DeviceLink : IDisposable
    {
        private readonly Process _socat;

        public SimulatedDevice Device { get; }
        public SerialPort Port { get; }
        public ProtocolClient Client { get; }

        public DeviceLink(int logRecords = 40, int realtimePeriodMs = 50, bool startDevice = true)
        {
            string name = Path.Combine(Path.GetTempPath(), "tty-" + Guid.NewGuid().ToString("N"));
            _socat = Process.Start("socat", "pty,raw,echo=0,link=" + name + "-dev pty,raw,echo=0,link=" + name + "-pc");
            for (int i = 0; i < 100 && !(File.Exists(name + "-dev") && File.Exists(name + "-pc")); i++)
            {
                Thread.Sleep(50);
            }

            Device = new SimulatedDevice(name + "-dev", logRecords, realtimePeriodMs);
            if (startDevice)
            {
                Device.Start();
            }
            Port = new SerialPort(name + "-pc", 115200) { ReadTimeout = 1000, WriteTimeout = 1000 };
            Port.Open();
            Client = new ProtocolClient(Port, new object());
        }

        public void Dispose()
        {
            Port.Close();
            Device.Dispose();
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
