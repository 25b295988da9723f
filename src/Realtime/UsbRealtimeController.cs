/*
 * Shows live parameter readings from a device in a bindable row collection. Configure builds a row
 * per configured parameter, sorted by number. StartAsync subscribes to the protocol client's
 * events and sends a start command, and StopAsync sends a stop command and removes the
 * subscription. RealtimeValues frames are decoded and raised through SampleReceived on whatever
 * thread raises EventReceived. Packets are then coalesced so the dispatcher applies only the
 * newest one to the rows. A lock guards the pending packet and the scheduled flag shared between
 * those threads.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using torbedex.Protocol;
using torbedex.Settings;

namespace torbedex.Realtime
{
    public class UsbRealtimeController
    {
        /// <summary>
        /// A SensorSource of 0 marks a parameter as embedded. Any other value makes it external and
        /// gives its row a signal column.
        /// </summary>
        private const byte EmbeddedSensorSource = 0;

        private readonly ProtocolClient _protocolClient;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Guards _latestUiPacket and _uiUpdateScheduled.
        /// </summary>
        private readonly object _uiUpdateLock = new object();
        /// <summary>
        /// Maps parameter number to settings for GetStatus. With duplicate numbers the last one
        /// wins here, though each still gets a row.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<byte, DeviceParameterSettings> _parameterSettings = new System.Collections.Generic.Dictionary<byte, DeviceParameterSettings>();

        private DeviceSettings _settings;
        private RealtimeValuesPacket _latestUiPacket;
        private bool _uiUpdateScheduled;

        public ObservableCollection<RealtimeParameterRow> Rows { get; private set; }
        public bool IsRunning { get; private set; }
        public event System.Action<RealtimeValuesPacket> SampleReceived;

        public UsbRealtimeController(ProtocolClient protocolClient, Dispatcher dispatcher)
        {
            if (protocolClient == null)
            {
                throw new ArgumentNullException("protocolClient");
            }
            if (dispatcher == null)
            {
                throw new ArgumentNullException("dispatcher");
            }

            _protocolClient = protocolClient;
            _dispatcher = dispatcher;
            Rows = new ObservableCollection<RealtimeParameterRow>();
        }

        /// <summary>
        /// Only allowed while stopped, and needed before StartAsync. It rebuilds the rows, skipping
        /// null entries. Embedded rows start with an empty signal, external rows with "-".
        /// </summary>
        public void Configure(DeviceSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (IsRunning)
            {
                throw new InvalidOperationException("Stop realtime reading before changing settings.");
            }

            _settings = settings;

            _parameterSettings.Clear();
            Rows.Clear();

            if (settings.Parameters == null)
            {
                return;
            }

            foreach (DeviceParameterSettings parameter in settings.Parameters.Where(p => p != null).OrderBy(p => p.Number))
            {
                _parameterSettings[parameter.Number] = parameter;

                bool isExternal = parameter.SensorSource != EmbeddedSensorSource;

                Rows.Add(new RealtimeParameterRow
                {
                    Number = parameter.Number,
                    Parameter = parameter.Name ?? string.Empty,
                    Unit = parameter.Unit ?? string.Empty,
                    IsExternal = isExternal,
                    SignalValue = isExternal ? "-" : string.Empty,
                    Value = "-",
                    Status = "-",
                    Time = "-"
                });
            }
        }

        /// <summary>
        /// Forgets the settings, so StartAsync throws until Configure runs again. It also drops any
        /// pending packet.
        /// </summary>
        public void Clear()
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("Stop realtime reading before clearing.");
            }

            _settings = null;
            _parameterSettings.Clear();
            Rows.Clear();

            lock (_uiUpdateLock)
            {
                _latestUiPacket = null;
                _uiUpdateScheduled = false;
            }
        }

        public async Task StartAsync()
        {
            if (IsRunning)
            {
                return;
            }
            if (_settings == null)
            {
                throw new InvalidOperationException("Device settings are not loaded.");
            }

            // Subscribes and starts the receiver before the start command, so the handler is in
            // place when values begin to arrive.
            _protocolClient.EventReceived += ProtocolClient_EventReceived;
            _protocolClient.StartEventReceiver();

            try
            {
                await _protocolClient.SendRequestAsync(ProtocolCommand.RealtimeStart, null, 2000);
                IsRunning = true;
            }
            catch
            {
                // On failure the subscription and receiver are undone and the error is rethrown,
                // leaving IsRunning false.
                _protocolClient.EventReceived -= ProtocolClient_EventReceived;
                await _protocolClient.StopEventReceiverAsync();
                throw;
            }
        }

        public async Task StopAsync()
        {
            if (!IsRunning)
            {
                await StopLocalAsync();
                return;
            }

            // A failure of the stop command is held until local teardown finishes, so the handler
            // is detached even when the device does not answer. The failure is then rethrown.
            Exception stopError = null;

            try
            {
                await _protocolClient.SendRequestAsync(ProtocolCommand.RealtimeStop, null, 2000);
            }
            catch (Exception ex)
            {
                stopError = ex;
            }

            IsRunning = false;
            _protocolClient.EventReceived -= ProtocolClient_EventReceived;
            await _protocolClient.StopEventReceiverAsync();

            if (stopError != null)
            {
                throw stopError;
            }
        }

        /// <summary>
        /// Tears down locally without a device command. It drops the pending packet but leaves
        /// _uiUpdateScheduled alone, so an already posted update finds null and clears the flag.
        /// </summary>
        public async Task StopLocalAsync()
        {
            IsRunning = false;
            _protocolClient.EventReceived -= ProtocolClient_EventReceived;

            lock (_uiUpdateLock)
            {
                _latestUiPacket = null;
            }

            if (_protocolClient.IsEventReceiverRunning)
            {
                await _protocolClient.StopEventReceiverAsync();
            }
        }

        /// <summary>
        /// Ignores null frames and other commands. Decode errors and exceptions from SampleReceived
        /// handlers are caught and dropped.
        /// </summary>
        private void ProtocolClient_EventReceived(ProtocolFrame frame)
        {
            if (frame == null)
            {
                return;
            }
            if (frame.Command != ProtocolCommand.RealtimeValues)
            {
                return;
            }

            try
            {
                RealtimeValuesPacket packet = RealtimeProtocolCodec.Decode(frame.Payload);
                if (packet == null)
                {
                    return;
                }

                Action<RealtimeValuesPacket> handler = SampleReceived;
                if (handler != null)
                {
                    handler(packet);
                }

                QueueUiUpdate(packet);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The first packet posts one dispatcher callback. Packets that arrive before it runs only
        /// replace _latestUiPacket, so five packets in that gap yield one UI update showing the
        /// fifth.
        /// </summary>
        private void QueueUiUpdate(RealtimeValuesPacket packet)
        {
            bool postUpdate;

            lock (_uiUpdateLock)
            {
                _latestUiPacket = packet;
                postUpdate = !_uiUpdateScheduled;
                if (postUpdate)
                {
                    _uiUpdateScheduled = true;
                }
            }

            if (!postUpdate)
            {
                return;
            }

            // Background priority runs below input and rendering work.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ProcessPendingUiUpdate));
        }

        /// <summary>
        /// Runs on the dispatcher. Clearing the flag under the lock lets the next packet post a new
        /// callback.
        /// </summary>
        private void ProcessPendingUiUpdate()
        {
            RealtimeValuesPacket packet;

            lock (_uiUpdateLock)
            {
                packet = _latestUiPacket;
                _latestUiPacket = null;
                _uiUpdateScheduled = false;
            }

            if (packet != null)
            {
                ApplyPacket(packet);
            }
        }

        /// <summary>
        /// The time shown is the local clock when the update is applied, not a device timestamp.
        /// Samples whose number has no row are skipped, and the row lookup is a linear search per
        /// sample.
        /// </summary>
        private void ApplyPacket(RealtimeValuesPacket packet)
        {
            if (packet == null || packet.Parameters == null)
            {
                return;
            }

            string time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

            foreach (RealtimeParameterSample sample in packet.Parameters)
            {
                RealtimeParameterRow row = Rows.FirstOrDefault(p => p.Number == sample.Number);
                if (row == null)
                {
                    continue;
                }

                if (!sample.Valid)
                {
                    row.SignalValue = row.IsExternal ? "-" : string.Empty;
                    row.Value = "-";
                    row.Status = "Invalid";
                    row.Time = time;
                    continue;
                }

                // A signal value is shown only for external rows whose signal is valid. Otherwise
                // the column is blank.
                if (row.IsExternal && sample.SignalValid)
                {
                    row.SignalValue = FormatFloat(sample.SignalValue);
                }
                else
                {
                    row.SignalValue = string.Empty;
                }

                row.Value = FormatFloat(sample.ParameterValue);
                row.Status = GetStatus(sample.Number, sample.ParameterValue);
                row.Time = time;
            }
        }

        /// <summary>
        /// Returns "Normal" for an unknown parameter or when its alarm is off. The limits are
        /// inclusive, so a value equal to NormalMin or NormalMax is "Normal", and NaN fails both
        /// comparisons and is also "Normal".
        /// </summary>
        private string GetStatus(byte parameterNumber, float value)
        {
            DeviceParameterSettings parameter;
            if (!_parameterSettings.TryGetValue(parameterNumber, out parameter))
            {
                return "Normal";
            }
            if (!parameter.AlarmEnabled)
            {
                return "Normal";
            }
            if (value < parameter.NormalMin)
            {
                return "Under Range";
            }
            if (value > parameter.NormalMax)
            {
                return "Over Range";
            }
            return "Normal";
        }

        /// <summary>
        /// NaN and infinities show "-". Other values use at most three decimals with invariant
        /// formatting: 12.34567 becomes "12.346" and 5 becomes "5".
        /// </summary>
        private static string FormatFloat(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return "-";
            }

            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
