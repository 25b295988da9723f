// A plain stand-in for the data logger (a device, which can't be had here). It answers the USB
// frames of ../shared/protocol.md on a serial port (a COM port, or one end of a socat pty pair)
// from state it keeps; it is not the device's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using torbedex.CalibrationSupport;
using torbedex.Protocol;
using torbedex.Settings;

namespace torbedex.Stubs.Device
{
    public sealed class SimulatedDevice : IDisposable
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        private readonly SerialPort _port;
        private readonly int _realtimePeriodMs;
        private readonly object _writeLock = new object();
        private Thread _reader;
        private Timer _realtimeTimer;
        private long _realtimeStep;
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private volatile bool _stopped;

        public DeviceSettings Settings { get; private set; }
        public IotSettings Iot { get; private set; }
        public uint BatteryUsage { get; private set; } = 1234;
        public List<DeviceLogRecord> Log { get; private set; }
        public Dictionary<byte, List<CalibrationPoint>> Calibrations { get; private set; } = new Dictionary<byte, List<CalibrationPoint>>();

        /// <summary>
        /// realtimePeriodMs 0 sends RealtimeValues every sampling period; a positive value shortens
        /// it. The log is filled with logRecords records ending at the clock's now.
        /// </summary>
        public SimulatedDevice(string portName, int logRecords = 40, int realtimePeriodMs = 0)
        {
            _port = new SerialPort(portName, 115200) { ReadTimeout = 100, WriteTimeout = 1000 };
            _realtimePeriodMs = realtimePeriodMs;
            Settings = new DeviceSettings
            {
                DeviceModel = 0x0103,
                ConfigRevision = 1,
                DeviceId = "D-1",
                SamplingPeriodMs = 1000,
                LoggingPeriodMs = 60000,
                ParameterCount = 3,
                Parameters = new List<DeviceParameterSettings>
                {
                    new DeviceParameterSettings { Number = 1, Name = "Temperature", Unit = "C", NormalMin = 10, NormalMax = 30, AlarmEnabled = true, CloudStreamId = 1 },
                    new DeviceParameterSettings { Number = 2, Name = "Humidity", Unit = "%", NormalMin = 20, NormalMax = 80, CloudStreamId = 2 },
                    new DeviceParameterSettings
                    {
                        Number = 3, Name = "Pressure", SensorSource = 1, ExternalSensorType = 1, SignalMin = 4, SignalMax = 20,
                        ValueMin = 0, ValueMax = 10, ExternalEnabled = true, Unit = "bar", NormalMin = 2, NormalMax = 8,
                        AlarmEnabled = true, CloudStreamId = 3
                    }
                }
            };
            Iot = new IotSettings
            {
                DeviceId = "D-1",
                WifiMode = IotWifiMode.Station,
                ConnectionMode = IotConnectionMode.TcpServer,
                IpMode = IotIpMode.Dhcp,
                KeepAlive = true,
                SendIntervalSeconds = 60,
                Ssid = "lab",
                RemotePort = 5000
            };
            FillLog(logRecords);
        }

        public DateTime Now
        {
            get { return DateTime.Now + _clockOffset; }
        }

        public void Start()
        {
            _port.Open();
            _reader = new Thread(ReadLoop) { IsBackground = true };
            _reader.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            StopRealtime();
            if (_reader != null)
            {
                _reader.Join();
            }
            _port.Close();
        }

        /// <summary>
        /// A wave around the middle of the alarm band that crosses both limits, so every status
        /// shows up in the log and the real-time values.
        /// </summary>
        public static float ValueAt(DeviceParameterSettings parameter, long step)
        {
            float middle = (parameter.NormalMin + parameter.NormalMax) / 2;
            float swing = (parameter.NormalMax - parameter.NormalMin) * 0.75f;
            return middle + swing * (float)Math.Sin(step * 0.3 + parameter.Number);
        }

        /// <summary>
        /// The external sensor's signal for a value: the value range mapped onto the signal range.
        /// </summary>
        public static float SignalAt(DeviceParameterSettings parameter, float value)
        {
            if (parameter.ValueMax == parameter.ValueMin)
            {
                return parameter.SignalMin;
            }
            return parameter.SignalMin + (value - parameter.ValueMin) * (parameter.SignalMax - parameter.SignalMin) / (parameter.ValueMax - parameter.ValueMin);
        }

        public static DeviceLogStatus StatusOf(DeviceParameterSettings parameter, float value)
        {
            if (!parameter.AlarmEnabled)
            {
                return DeviceLogStatus.Normal;
            }
            if (value > parameter.NormalMax)
            {
                return DeviceLogStatus.OverRange;
            }
            return value < parameter.NormalMin ? DeviceLogStatus.UnderRange : DeviceLogStatus.Normal;
        }

        /// <summary>
        /// Answers one request: the result byte, then the command's data.
        /// </summary>
        public byte[] Answer(ProtocolCommand command, byte[] payload)
        {
            try
            {
                switch (command)
                {
                    case ProtocolCommand.GetDeviceInfo:
                        return Success(writer =>
                        {
                            writer.Write((byte)1);
                            writer.Write((uint)(DeviceCapabilities.Wifi | DeviceCapabilities.IotSettings));
                            byte[] name = Encoding.UTF8.GetBytes("Data logger stand-in");
                            writer.Write((byte)name.Length);
                            writer.Write(name);
                        });
                    case ProtocolCommand.GetCommonSettings:
                        Settings.DateTime = DeviceTimeCodec.Decode(DeviceTimeCodec.Encode(Now));
                        return Success(writer => writer.Write(DeviceSettingsCodec.Encode(Settings)));
                    case ProtocolCommand.SetCommonSettings:
                        return SetCommonSettings(DeviceSettingsCodec.Decode(payload));
                    case ProtocolCommand.GetIotSettings:
                        return Success(writer => writer.Write(IotSettingsCodec.Encode(Iot, false)));
                    case ProtocolCommand.SetIotSettings:
                        Iot = IotSettingsCodec.Decode(payload);
                        return Success(null);
                    case ProtocolCommand.SetDeviceTime:
                        DeviceDateTime time = DeviceTimeCodec.Decode(payload);
                        _clockOffset = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second) - DateTime.Now;
                        return Success(null);
                    case ProtocolCommand.ResetBatteryUsage:
                        BatteryUsage = 0;
                        return Success(null);
                    case ProtocolCommand.ReadLogBatch:
                        return ReadLogBatch(payload);
                    case ProtocolCommand.ClearLog:
                        Log.Clear();
                        return Success(null);
                    case ProtocolCommand.RealtimeStart:
                        StartRealtime();
                        return Success(null);
                    case ProtocolCommand.RealtimeStop:
                        StopRealtime();
                        return Success(null);
                    case ProtocolCommand.SetCalibration:
                        return SetCalibration(payload);
                    case ProtocolCommand.DeleteCalibration:
                        if (payload == null || payload.Length != 1 || FindParameter(payload[0]) == null)
                        {
                            return new[] { (byte)ProtocolResult.InvalidPayload };
                        }
                        Calibrations.Remove(payload[0]);
                        return Success(null);
                    default:
                        return new[] { (byte)ProtocolResult.UnknownCommand };
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is EndOfStreamException)
            {
                return new[] { (byte)ProtocolResult.InvalidPayload };
            }
        }

        /// <summary>
        /// The clock is kept (the time block is ignored); another parameter count or numbering, or
        /// a logging period that isn't a whole multiple of the sampling period, is refused.
        /// </summary>
        private byte[] SetCommonSettings(DeviceSettings written)
        {
            if (!written.Parameters.Select(p => p.Number).SequenceEqual(Settings.Parameters.Select(p => p.Number)) ||
                written.SamplingPeriodMs == 0 ||
                written.LoggingPeriodMs % written.SamplingPeriodMs != 0)
            {
                return new[] { (byte)ProtocolResult.InvalidPayload };
            }
            written.DateTime = Settings.DateTime;
            Settings = written;
            return Success(null);
        }

        /// <summary>
        /// At most the requested count from the requested index; an index at or past the end gives
        /// a batch of zero records.
        /// </summary>
        private byte[] ReadLogBatch(byte[] payload)
        {
            if (payload == null || payload.Length != 5 || payload[4] == 0)
            {
                return new[] { (byte)ProtocolResult.InvalidPayload };
            }

            int start = (int)Math.Min(BitConverter.ToUInt32(payload, 0), (uint)Log.Count);
            List<DeviceLogRecord> records = Log.Skip(start).Take(payload[4]).ToList();
            return Success(writer =>
            {
                writer.Write((byte)1);
                writer.Write(Settings.ParameterCount);
                writer.Write(BitConverter.ToUInt32(payload, 0));
                writer.Write((uint)Log.Count);
                writer.Write((byte)records.Count);
                foreach (DeviceLogRecord record in records)
                {
                    writer.Write(record.Timestamp);
                    record.Parameters.ForEach(p => writer.Write(p.Value));
                    record.Parameters.ForEach(p => writer.Write((byte)p.Status));
                }
            });
        }

        /// <summary>
        /// Refuses an unknown parameter, a point count outside 2 to 20 and readings that are not
        /// strictly increasing.
        /// </summary>
        private byte[] SetCalibration(byte[] payload)
        {
            if (payload == null || payload.Length < 2 || FindParameter(payload[0]) == null ||
                payload[1] < 2 || payload[1] > 20 || payload.Length != 2 + payload[1] * 8)
            {
                return new[] { (byte)ProtocolResult.InvalidPayload };
            }

            List<CalibrationPoint> points = new List<CalibrationPoint>();
            for (int position = 2; position < payload.Length; position += 8)
            {
                CalibrationPoint point = new CalibrationPoint
                {
                    ReadingValue = BitConverter.ToSingle(payload, position),
                    ReferenceValue = BitConverter.ToSingle(payload, position + 4)
                };
                if (points.Count > 0 && !(point.ReadingValue > points[points.Count - 1].ReadingValue))
                {
                    return new[] { (byte)ProtocolResult.InvalidPayload };
                }
                points.Add(point);
            }
            Calibrations[payload[0]] = points;
            return Success(null);
        }

        private DeviceParameterSettings FindParameter(byte number)
        {
            return Settings.Parameters.FirstOrDefault(p => p.Number == number);
        }

        private static byte[] Success(Action<BinaryWriter> writeData)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)ProtocolResult.Success);
                if (writeData != null)
                {
                    writeData(writer);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private void FillLog(int count)
        {
            Log = new List<DeviceLogRecord>();
            DateTime now = Now;
            for (int i = 0; i < count; i++)
            {
                DateTime time = now.AddMilliseconds(-(double)Settings.LoggingPeriodMs * (count - 1 - i));
                Log.Add(new DeviceLogRecord
                {
                    Timestamp = (uint)(time - Epoch).TotalSeconds,
                    Parameters = Settings.Parameters.Select(p =>
                    {
                        float value = ValueAt(p, i);
                        return new DeviceLogParameterValue { Number = p.Number, Value = value, Status = StatusOf(p, value) };
                    }).ToList()
                });
            }
        }

        private void StartRealtime()
        {
            StopRealtime();
            int period = _realtimePeriodMs > 0 ? _realtimePeriodMs : (int)Settings.SamplingPeriodMs;
            _realtimeTimer = new Timer(_ => SendRealtimeValues(), null, period, period);
        }

        private void StopRealtime()
        {
            Timer timer = _realtimeTimer;
            _realtimeTimer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        private void SendRealtimeValues()
        {
            long step = Interlocked.Increment(ref _realtimeStep);
            byte[] payload;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)1);
                writer.Write((byte)Settings.Parameters.Count);
                foreach (DeviceParameterSettings parameter in Settings.Parameters)
                {
                    float value = ValueAt(parameter, step);
                    bool external = parameter.SensorSource != (byte)SensorSource.BuiltIn;
                    writer.Write(parameter.Number);
                    writer.Write((byte)(external ? 0x03 : 0x01));
                    writer.Write(external ? SignalAt(parameter, value) : 0f);
                    writer.Write(value);
                }
                writer.Flush();
                payload = stream.ToArray();
            }
            Send(ProtocolFrameCodec.Encode(ProtocolFrameKind.Event, ProtocolCommand.RealtimeValues, 0, payload));
        }

        private void Send(byte[] frame)
        {
            lock (_writeLock)
            {
                if (!_stopped)
                {
                    _port.Write(frame, 0, frame.Length);
                }
            }
        }

        private void ReadLoop()
        {
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[4096];
            while (!_stopped)
            {
                int read;
                try
                {
                    read = _port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }

                received.AddRange(buffer.Take(read));
                ProtocolFrameKind kind;
                byte sequence;
                ProtocolFrame frame;
                while (ProtocolFrameCodec.TryTake(received, out kind, out sequence, out frame))
                {
                    if (kind == ProtocolFrameKind.Request)
                    {
                        Send(ProtocolFrameCodec.Encode(ProtocolFrameKind.Response, frame.Command, sequence, Answer(frame.Command, frame.Payload)));
                    }
                }
            }
        }
    }
}
