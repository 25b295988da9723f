/*
 * Runs the main window of a desktop tool for a USB data logger. It finds the device by a fixed USB
 * vendor and product id and opens its serial port. Through ProtocolClient it reads device info,
 * common settings and, when supported, IoT settings, shows them in editable forms and grids, and
 * writes edited values back. Real-time values come either from UsbRealtimeController over USB, or
 * as JSON over TCP, where the window is a multi-device server (AsynchronousSocketListener) or a
 * reconnecting client; both TCP paths end in DisplayTcpRealtime. Log records come from
 * DeviceLogClient, or from an HTTP GET with Basic authentication for cloud records, and land in
 * logged_values, which the charts and CSV export read. Every port access in device() is made under
 * serialLock, and the flags device_con, real_value_read, start_data, live_chart_enable and
 * allow_record_4_live coordinate the UI thread with background threads, socket callbacks and the
 * live chart timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using USBClassLibrary;


namespace torbedex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
       
        USBClass USBPort = new USBClass();
        /// <summary>
        /// Rows of the settings grid. LoadParametersToGrid rebuilds it from device settings, and
        /// save_setting reads it back, ordered by Number, to build the settings it writes. Being an
        /// ObservableCollection, adds and clears show in the grid without rebinding.
        /// </summary>
        private ObservableCollection<ParameterGridItem> parameterGridItems = new ObservableCollection<ParameterGridItem>();
        /// <summary>
        /// Created once in the constructor over ser_port and serialLock, so its requests use the
        /// same port and lock object as device(). The same instance is handed to DeviceLogClient,
        /// UsbRealtimeController and the calibration client.
        /// </summary>
        private torbedex.Protocol.ProtocolClient protocolClient;
        /// <summary>
        /// Log reader built on protocolClient; DownloadDeviceLogAsync calls its DownloadAllAsync on
        /// a pool thread.
        /// </summary>
        private torbedex.Protocol.DeviceLogClient deviceLogClient;
        /// <summary>
        /// USB real-time reader. Its Rows collection is the default ItemsSource of
        /// real_value_table, and its SampleReceived event feeds the live chart through
        /// RealtimeController_SampleReceived.
        /// </summary>
        private torbedex.Realtime.UsbRealtimeController realtimeController;
        /// <summary>
        /// Set by ConnectDeviceAsync from the device-info reply. ApplyIotSettingsAsync refuses to
        /// run unless it reports IoT settings support.
        /// </summary>
        private torbedex.Protocol.DeviceInfo deviceInfo;
        /// <summary>
        /// Stays false until the constructor has finished, so UpdateWifiSettingsUiState and
        /// WifiSettings_SelectionChanged do nothing while XAML initialization raises selection
        /// events on half-built controls.
        /// </summary>
        private bool wifiUiReady = false;

        /// <summary>
        /// Filled by GetUSBDevice in device(state.init); only the first entry's COM port is used.
        /// </summary>
        List<USBClass.DeviceProperties> ListOfUSBDeviceProperties = new List<USBClass.DeviceProperties>();

        /// <summary>
        /// The one serial port for the USB device. device() opens, closes, reads and writes it only
        /// under serialLock, and ProtocolClient receives the same port and lock.
        /// </summary>
        SerialPort ser_port = new SerialPort();
        /// <summary>
        /// Text buffer that the text-protocol loops poll and reset; wifi_Data_Read also keeps the
        /// last received frame text here.
        /// </summary>
        public string readData;
        /// <summary>
        /// Connection flag: set to 1 when device(state.init) opens the port and again when
        /// ConnectDeviceAsync finishes, set to 0 on close or on any error. Several handlers test it
        /// before they use the port.
        /// </summary>
        public int device_con = 0;
        bool error = false;
        /// <summary>
        /// Read by the text-protocol download loops: while it is above zero their idle counter
        /// restarts.
        /// </summary>
        int data_in_serial = 0;

        /// <summary>
        /// Sockets accepted by the TCP server. AcceptCallback adds and CloseClient removes each
        /// one, both under a lock on this list, because those callbacks run on thread-pool threads.
        /// </summary>
        public static List<Socket> handlers = new List<Socket>();
        /// <summary>
        /// Address and port for the TCP modes, copied from pc_ip and tb_port in view_real before a
        /// thread starts. They are static so the static listener can read them.
        /// </summary>
        public static string ip_adr = "";
        public static string port = "";
        /// <summary>
        /// The window instance that the static listener callbacks use to read server_started and
        /// start_data and to queue work to the UI thread.
        /// </summary>
        public static MainWindow form1ref = null;

        public Socket[] table = new Socket[100];

        /// <summary>
        /// Guards every ser_port open, close, read and write in device(), and is shared with
        /// ProtocolClient.
        /// </summary>
        private readonly object serialLock = new object();
        /// <summary>
        /// Bytes from the last device(state.read): empty when nothing was waiting, and reset to
        /// empty on close.
        /// </summary>
        private byte[] readDataBytes = Array.Empty<byte>();

        StringBuilder setting_str = new StringBuilder();
        /// <summary>
        /// Settings held as strings for the older text-protocol path. Its sensor_dis array maps the
        /// letter index of text-protocol samples to probe names, and show_charts derives names from
        /// the rows when that array is null.
        /// </summary>
        public datalogger_setting logger_par ;
        /// <summary>
        /// Last IoT settings read from or written to the device; the Wi-Fi password is emptied
        /// before an object is kept here.
        /// </summary>
        private torbedex.Protocol.IotSettings currentIotSettings;
        /// <summary>
        /// Last common settings read from the device. save_setting copies the fields it does not
        /// edit from here, the realtime controller is configured with it, and many handlers refuse
        /// to act while it is null.
        /// </summary>
        private torbedex.Settings.DeviceSettings currentDeviceSettings;

        Thread newThread;
        /// <summary>
        /// Records returned by cloud_Data_Read, turned into grid rows by fill_cloud_data on a
        /// background thread.
        /// </summary>
        IList<DeviceGroups> groups;
        /// <summary>
        /// Selects how the text-protocol download loops behave: 0 runs one pass and shows the rows,
        /// 1 steps day by day through the date range. cloud_Data_Read shows its date error only
        /// when it is 2.
        /// </summary>
        int read_mem_type;
        /// <summary>
        /// True while a Wi-Fi real-time session runs. The TCP reader threads and the UI updates
        /// they queue test it, and view_real clears it to stop them.
        /// </summary>
        bool start_data;
        /// <summary>
        /// True while USB real-time reading runs. The settings, time, download, delete, battery and
        /// Wi-Fi handlers refuse to act while it is set, so their requests do not meet the
        /// real-time traffic.
        /// </summary>
        bool real_value_read;
        /// <summary>
        /// True while a live chart window is open; set by live_chart and cleared when that window
        /// closes.
        /// </summary>
        public bool live_chart_enable;
        /// <summary>
        /// Opens one recording window for the live chart. The timer sets it on each tick, and the
        /// first real-time batch that arrives afterwards is appended to live_chart_data and clears
        /// it, so the chart gets about one batch per interval.
        /// </summary>
        bool allow_record_4_live;

        /// <summary>
        /// Settings held as strings for the older text-protocol commands; create_setting and
        /// create_wifi_setting read and update its fields.
        /// </summary>
        public struct datalogger_setting
        {

            public string device_model;
            public string device_id;
            /// <summary>
            /// Probe names indexed by the letter offset of each text-protocol sample token, where A
            /// is index 0.
            /// </summary>
            public string[] sensor_dis;
            public string[] sensor_ranges_min, sensor_ranges_max;
            public string ref_time;
            /// <summary>
            /// logg_cnt holds the number of measuring periods per logging period, written as a
            /// decimal string by create_setting.
            /// </summary>
            public string logg_cnt, device_pass, device_time;
            public string[] alarm_windows, offsets;
            public string gsm_gprs, apn;
            public string[] phones;
            /// <summary>
            /// record_to_send holds the number of logged records per transmission, computed by
            /// create_setting and create_wifi_setting.
            /// </summary>
            public string record_to_send, ip, sleep_en,wifi_cloud,wifi_local_Tcp,wifi_mode,wifi_ssid,wifi_encryp,wifi_password,wifi_Tcp_ip,wifi_port;

        }
        /// <summary>
        /// Row of the older alarm grid; create_setting reads each probe's ranges, window and offset
        /// from sensor_grid by index.
        /// </summary>
        public class Fill_DataLogger
        {
            public string Probe__Name { get; set; }
            public double Alarm__Range__Min { get; set; }
            public double Alarm__Range__Max { get; set; }
            public double Alarm__Window { get; set; }
            public double Offset { get; set; }
        }


        /// <summary>
        /// Row type with signal value, parameter value, status, date, time and a device id or IP
        /// column.
        /// </summary>
        public class Fill_Logg_Grid_online
        {

            public string Probe { get; set; }
            public string Signal__Value { get; set; }
            public string Parameter__Value { get; set; }
            public string Status { get; set; }
            public string Date { get; set; }
            public string Time { get; set; }
            public string ID_IP { get; set; }
        }

        /// <summary>
        /// Row that Fill_Datagrid keeps once per device id and description, updating a match in
        /// place or appending a new one.
        /// </summary>
        public class Fill_Value_Grid
        {
            public string discription { get; set; }
            public string Values { get; set; }
            public string Device__Status { get; set; }
            public string RX__date { get; set; }
            public string RX__time { get; set; }
            public string Device__ID { get; set; }
            public string Device__IP { get; set; }
        }



        /// <summary>
        /// Rows read by create_setting; index i must line up with sensor_ranges_max[i] and the
        /// other per-probe arrays.
        /// </summary>
        public List<Fill_DataLogger> sensor_grid = new List<Fill_DataLogger>();
        /// <summary>
        /// One probe value with status, date and time as text, used for downloaded, cloud and
        /// text-protocol real-time rows. Dates are kept as yy/MM/dd and times as HH:mm:ss, which
        /// show_charts parses back.
        /// </summary>
        public class Fill_Logg_Grid
        {

            public string Probe { get; set; }
            public string Value { get; set; }
            public string Status { get; set; }
            public string Date { get; set; }
            public string Time { get; set; }
        }

        /// <summary>
        /// Grid row for JSON real-time data. DeviceSerial and DeviceIp are shown only in
        /// multi-device server mode, where SetRealtimeGridMode makes columns 7 and 8 visible.
        /// </summary>
        private sealed class TcpRealtimeRow
        {
            public int Number { get; set; }
            public string Parameter { get; set; }
            public string SignalValue { get; set; }
            public string Value { get; set; }
            public string Unit { get; set; }
            public string Status { get; set; }
            public string Time { get; set; }
            public string DeviceSerial { get; set; }
            public string DeviceIp { get; set; }
        }

        /// <summary>
        /// Rows kept by Fill_Datagrid, one per device id and description.
        /// </summary>
        List<Fill_Value_Grid> sensor_values = new List<Fill_Value_Grid>();
        /// <summary>
        /// Rows of the last download, cloud fetch or log conversion; show_charts and ToCSV read
        /// this list.
        /// </summary>
        List<Fill_Logg_Grid> logged_values = new List<Fill_Logg_Grid>();
        public List<Fill_Logg_Grid> live_values = new List<Fill_Logg_Grid>();
        /// <summary>
        /// Rows of the latest text-protocol real-time frame; cleared before each frame is parsed.
        /// </summary>
        List<Fill_Logg_Grid> usb_real_values = new List<Fill_Logg_Grid>();
        /// <summary>
        /// Latest row per device and stream in server mode. The key is the device id, a
        /// unit-separator character and the stream number, so a new message replaces that stream's
        /// row instead of adding one, and device "A1" stream 23 differs from device "A12" stream 3
        /// as long as ids do not contain that character.
        /// </summary>
        private readonly Dictionary<string, TcpRealtimeRow> tcpServerRows =
            new Dictionary<string, TcpRealtimeRow>(StringComparer.Ordinal);
        /// <summary>
        /// Chart series number per device and stream, handed out in order of first appearance by
        /// GetTcpChartSeriesId.
        /// </summary>
        private readonly Dictionary<string, int> tcpChartSeriesIds =
            new Dictionary<string, int>(StringComparer.Ordinal);
        System.Timers.Timer timer1 = new System.Timers.Timer();
        DispatcherTimer dispatcherTimer = new DispatcherTimer();
     
        /// <summary>
        /// Accumulator shared by the text-protocol loops, created with room for five million
        /// characters.
        /// </summary>
        StringBuilder strb = new StringBuilder(5000000);

        /// <summary>
        /// Date bounds as yy/MM/dd strings. d_filter_Checked, Recover_data and Delete_data set them
        /// from the pickers, and the download loops and cloud_Data_Read parse them back with
        /// ParseExact.
        /// </summary>
        string s_date = "", e_date = "";

        /// <summary>
        /// Points for the live chart. live_chart clears it when a chart opens, and whichever
        /// real-time path is running appends one batch per timer interval.
        /// </summary>
        public List<Measurement> live_chart_data = new List<Measurement>();
        System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Ticks every chart interval to set allow_record_4_live. live_chart starts it, and it is
        /// stopped when the chart window closes or USB real-time stops for a disconnect.
        /// </summary>
        private DispatcherTimer live_timer=new DispatcherTimer();
        /// <summary>
        /// Wires the protocol stack over the single port: ProtocolClient first, then the log client
        /// and realtime controller that use it, and binds both grids before any data arrives. The
        /// Wi-Fi panel state is computed only after wifiUiReady is set, so the selection handlers
        /// fired during InitializeComponent are skipped.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Hides the device serial and IP columns, since USB rows come from one device.
            SetRealtimeGridMode(false);
            sensor_table.ItemsSource = parameterGridItems;
            protocolClient = new torbedex.Protocol.ProtocolClient(ser_port, serialLock);
            deviceLogClient = new torbedex.Protocol.DeviceLogClient(protocolClient);
            realtimeController = new torbedex.Realtime.UsbRealtimeController(protocolClient, Dispatcher);
            realtimeController.SampleReceived += RealtimeController_SampleReceived;
            // The USB grid shows the controller's Rows until a TCP session binds its own rows.
            real_value_table.ItemsSource = realtimeController.Rows;
            DateTime current_date = DateTime.Now;
            // Both pickers start at today, so a date filter on an untouched form covers one day.
            dpk_start.Text = current_date.ToShortDateString();
            dpk_end.Text = current_date.ToShortDateString();

            try
            {
                // GetLocalIPAddress throws when the host has no IPv4 address; the empty catch then
                // leaves the field for manual entry.
                pc_ip.Text = GetLocalIPAddress();
            }
            catch { }
            wifiUiReady = true;
            UpdateWifiSettingsUiState();
        }
        /// <summary>
        /// Actions for device(). Only init, close, write and read have a case there; the other
        /// values match no case and leave the port as it is.
        /// </summary>
        public enum state
        {
            init, open, close, set, write, read
        }

        /// <summary>
        /// Runs one serial action chosen by a. init finds the USB device by a fixed vendor and
        /// product id and opens its COM port at 4,000,000 baud, 8 data bits, one stop bit, no
        /// parity and no handshake; close, write and read act on the open port. All port access is
        /// done under serialLock. Any exception closes the port, sets device_con to 0 and error to
        /// true, and shows the message on the UI thread, so callers learn of failures through
        /// device_con and error rather than through an exception.
        /// </summary>
        public void device(state a, byte[] dataToWrite)
        {
            try
            {
                switch (a)
                {
                    case state.init:
                        // The ids are written as hex text and parsed with AllowHexSpecifier. A
                        // false result or an empty list means no matching device is attached.
                        if (!USBClassLibrary.USBClass.GetUSBDevice(
                            uint.Parse("0483", NumberStyles.AllowHexSpecifier),
                            uint.Parse("5740", NumberStyles.AllowHexSpecifier),
                            ref ListOfUSBDeviceProperties,
                            true,
                            null))
                        {
                            device_con = 0;
                            error = true;
                            return;
                        }

                        if (ListOfUSBDeviceProperties.Count == 0)
                        {
                            device_con = 0;
                            error = true;
                            return;
                        }

                        // Only the first matching device is used when several are attached.
                        var portName = ListOfUSBDeviceProperties[0].COMPort;
                        // When no COM port name is reported, a port already stored in gl_var.port
                        // is reused. Otherwise the picker is opened with ShowDialog, which waits,
                        // so this pass goes on with the port the user picks.
                        if (string.IsNullOrEmpty(portName))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (gl_var.port.Length < 1)
                                {
                                    port_picker win = new port_picker();
                                    win.ShowDialog();
                                }
                            });
                        }
                        else
                        {
                            gl_var.port = portName;
                        }

                        // Still empty after the picker means the user chose no port.
                        if (gl_var.port.Length < 1)
                        {
                            device_con = 0;
                            error = true;
                            return;
                        }

                        portName = gl_var.port;

                        lock (serialLock)
                        {
                            // Re-initialising on the port that is already open returns at once, so
                            // the connect retry loop keeps a single open handle. A port with
                            // another name is closed before the new one is opened.
                            if (ser_port.IsOpen)
                            {
                                if (string.Equals(ser_port.PortName, portName, StringComparison.OrdinalIgnoreCase))
                                {
                                    device_con = 1;
                                    error = false;
                                    return;
                                }

                                ser_port.Close();
                            }

                            ser_port.PortName = portName;
                            // Settings must match the device side of the link; a different baud
                            // rate or framing gives unreadable replies.
                            ser_port.BaudRate = 4000000;
                            ser_port.DataBits = 8;
                            ser_port.StopBits = StopBits.One;
                            ser_port.Parity = Parity.None;
                            ser_port.Handshake = Handshake.None;
                            // One-second timeouts make a stalled Read or Write throw instead of
                            // hanging; the catch below then closes the port.
                            ser_port.ReadTimeout = 1000;
                            ser_port.WriteTimeout = 1000;
                            ser_port.Open();
                            // Both buffers are emptied right after opening, so bytes queued before
                            // this point are not mixed into the first reply.
                            ser_port.DiscardInBuffer();
                            ser_port.DiscardOutBuffer();
                            device_con = 1;
                            error = false;
                        }
                        break;

                    case state.close:
                        lock (serialLock)
                        {
                            if (ser_port.IsOpen)
                            {
                                ser_port.Close();
                            }
                        }

                        device_con = 0;
                        // No bytes from the closed session stay available to callers.
                        readDataBytes = Array.Empty<byte>();
                        break;

                    case state.write:
                        // Null or empty data is a no-op rather than an error.
                        if (dataToWrite == null || dataToWrite.Length == 0)
                        {
                            return;
                        }

                        lock (serialLock)
                        {
                            if (!ser_port.IsOpen)
                            {
                                // Throwing here reaches the catch below, which shows the message
                                // and marks the device disconnected.
                                throw new InvalidOperationException("USB device is not connected.");
                            }

                            ser_port.Write(dataToWrite, 0, dataToWrite.Length);
                        }
                        break;

                    case state.read:
                        lock (serialLock)
                        {
                            if (!ser_port.IsOpen)
                            {
                                throw new InvalidOperationException("USB device is not connected.");
                            }

                            // Only bytes already buffered are taken and read never waits for more,
                            // so a reply that arrives in pieces must be joined by the caller.
                            int bytesToRead = ser_port.BytesToRead;
                            if (bytesToRead <= 0)
                            {
                                readDataBytes = Array.Empty<byte>();
                                return;
                            }

                            byte[] buffer = new byte[bytesToRead];
                            int bytesRead = ser_port.Read(buffer, 0, buffer.Length);

                            // Read can return fewer bytes than requested; the shorter copy keeps
                            // readDataBytes exactly as long as the data received.
                            if (bytesRead == buffer.Length)
                            {
                                readDataBytes = buffer;
                            }
                            else
                            {
                                readDataBytes = new byte[bytesRead];
                                Buffer.BlockCopy(buffer, 0, readDataBytes, 0, bytesRead);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                device_con = 0;
                error = true;

                // Closing is retried here and its own failure is ignored so that the error message
                // still shows.
                try
                {
                    if (ser_port.IsOpen)
                    {
                        ser_port.Close();
                    }
                }
                catch
                {
                }

                // Invoke runs the message box on the UI thread, which lets device() be called from
                // background threads.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(
                        "USB communication error:\r\n" + ex.Message,
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Hand);
                });
            }
        }

        /// <summary>
        /// Shows columns 7 and 8 (device serial and IP) only in multi-device server mode. Entering
        /// that mode drops the rows of any earlier server session and binds an empty list, so the
        /// grid stays empty until the first message; leaving it only hides the columns, and the
        /// caller binds its own source.
        /// </summary>
        void SetRealtimeGridMode(bool multiDeviceServer)
        {
            real_value_table.Columns[7].Visibility =
                multiDeviceServer ? Visibility.Visible : Visibility.Collapsed;
            real_value_table.Columns[8].Visibility =
                multiDeviceServer ? Visibility.Visible : Visibility.Collapsed;
            if (multiDeviceServer)
            {
                tcpServerRows.Clear();
                real_value_table.ItemsSource = null;
                real_value_table.ItemsSource = new List<TcpRealtimeRow>();
            }
        }

        /// <summary>
        /// Counts the seconds from 1970-01-01 00:00 and returns a value of Unspecified kind, so no
        /// time-zone offset is applied; 86,400 gives 1970-01-02 00:00. Values outside the DateTime
        /// range throw ArgumentOutOfRangeException, which the callers catch and then keep the
        /// receive time.
        /// </summary>
        static DateTime DecodeTcpLocalWallTime(long seconds)
        {
            // Deliberately local wall-clock time. Do not convert to UTC anywhere
            // in this path; the GUI displays it exactly as delivered by the device.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(seconds);
        }

        /// <summary>
        /// Turns one realtime JSON message into grid rows. Items are skipped when they are not
        /// objects, have no numeric "value" (a number sent as a JSON string is skipped too), hold
        /// NaN or infinity, or hold a stream_id, alarm or limit that does not convert. In
        /// multi-device mode a message without a device id is ignored completely, because rows
        /// are keyed by that id.
        /// </summary>
        void DisplayTcpRealtime(JObject message, DateTime timestamp, string remoteIp = "", bool multiDeviceServer = false)
        {
            // A message without a parameters array changes nothing, not even the grid binding.
            if (!(message["parameters"] is JArray source)) return;
            // The device id is optional in client mode, where it only fills a hidden column.
            string deviceId = ((string)message["device_id"] ?? "").Trim();
            if (multiDeviceServer && deviceId.Length == 0) return;
            var values = new List<TcpRealtimeRow>();
            for (int i = 0; i < source.Count; i++)
            {
                // Non-object items and items without a value are skipped, so one bad entry does
                // not drop the rest of the message.
                if (!(source[i] is JObject item) || item["value"] == null) continue;
                // Only JSON number tokens pass; a value sent as the string "12.5" is skipped.
                if (item["value"].Type != JTokenType.Float && item["value"].Type != JTokenType.Integer) continue;
                double value = item["value"].Value<double>();
                if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                int number;
                bool alarm;
                double? min, max;
                try
                {
                    // Without stream_id the 1-based position is used, so the third item becomes
                    // stream 3. A value that cannot convert, such as a non-numeric string, throws
                    // one of the exceptions caught below and the item is skipped.
                    number = item["stream_id"]?.Value<int?>() ?? i + 1;
                    alarm = item["alarm"]?.Value<bool?>() ?? false;
                    min = item["normal_min"]?.Value<double?>();
                    max = item["normal_max"]?.Value<double?>();
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    continue;
                }
                // Name fallback order: name, then id, then "Stream n".
                string name = ((string)item["name"] ?? "").Trim();
                if (name.Length == 0) name = ((string)item["id"] ?? "").Trim();
                if (name.Length == 0) name = "Stream " + number;
                string unit = (string)item["unit"] ?? "";
                // Status comes from the alarm flag, refined by the normal limits. With alarm true,
                // normal_min 0 and value -2 the row reads Under_Range; with alarm true and the
                // value inside both limits it reads Alarm; with alarm false it reads Normal
                // whatever the value.
                string status = alarm ? "Alarm" : "Normal";
                if (alarm && min != null && value < min.Value) status = "Under_Range";
                else if (alarm && max != null && value > max.Value) status = "Over_Range";
                values.Add(new TcpRealtimeRow
                {
                    Number = number,
                    Parameter = name,
                    SignalValue = "—",
                    Value = value.ToString("G", CultureInfo.InvariantCulture),
                    Unit = unit,
                    Status = status,
                    Time = timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    DeviceSerial = deviceId,
                    DeviceIp = remoteIp
                });
                // Points are recorded only while a live chart is open and the timer has opened a
                // window; every item of this message is recorded before the flag is cleared below.
                if (live_chart_enable && allow_record_4_live)
                {
                    live_chart_data.Add(new Measurement
                    {
                        id = multiDeviceServer
                            ? GetTcpChartSeriesId(deviceId, number)
                            : number - 1,
                        Sensor_ID = multiDeviceServer ? deviceId + " / " + name : name,
                        DateTime = timestamp,
                        Value = value
                    });
                }
            }
            // Server mode merges the new rows into the rows of all devices seen; client mode shows
            // only this message.
            if (multiDeviceServer)
            {
                foreach (TcpRealtimeRow row in values)
                {
                    string key = deviceId + "\u001F" +
                                 row.Number.ToString(CultureInfo.InvariantCulture);
                    tcpServerRows[key] = row;
                }
                // A fresh sorted list is bound for each message, ordered by device id (ordinal)
                // and then stream number. Rows of devices that stop sending stay until server mode
                // is entered again.
                real_value_table.ItemsSource = tcpServerRows.Values
                    .OrderBy(r => r.DeviceSerial, StringComparer.Ordinal)
                    .ThenBy(r => r.Number)
                    .ToList();
            }
            else
            {
                // In client mode each message replaces the whole grid, so a stream missing from a
                // message disappears.
                real_value_table.ItemsSource = values;
            }
            if (live_chart_enable && allow_record_4_live)
            {
                // Cleared after the whole message so one timer interval records one message.
                allow_record_4_live = false;
            }
        }

        /// <summary>
        /// Hands out series numbers in first-seen order: the first device/stream pair gets 0, the
        /// next new pair 1, and a pair seen before gets the number it was given, so its points stay
        /// in one series for the life of the window.
        /// </summary>
        int GetTcpChartSeriesId(string deviceId, int streamId)
        {
            string key = deviceId + "\u001F" +
                         streamId.ToString(CultureInfo.InvariantCulture);
            if (!tcpChartSeriesIds.TryGetValue(key, out int id))
            {
                id = tcpChartSeriesIds.Count;
                tcpChartSeriesIds.Add(key, id);
            }
            return id;
        }

        /// <summary>
        /// Updates or adds the row for a device id and description on the UI thread, then rebinds
        /// real_value_table to sensor_values. The source is set to null before the same list is
        /// bound again because List&lt;T&gt; raises no change notifications, so the grid would not
        /// otherwise re-read it.
        /// </summary>
        private void Fill_Datagrid(string ip, string id, string date, string time, string status, string disc, string value)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                bool found = false;
                foreach (var v in sensor_values)
                {
                    // & on two bools evaluates both sides; a row matches only when both the device
                    // id and the description are equal.
                    if (v.Device__ID == id & v.discription==disc)
                    {
                        int findex = sensor_values.IndexOf(v);

                        sensor_values[findex].Device__IP = ip;
                        sensor_values[findex].Device__ID = id; 
                        sensor_values[findex].RX__date = date;
                        sensor_values[findex].RX__time = time;
                        sensor_values[findex].Device__Status = status;
                        sensor_values[findex].discription = disc;
                        sensor_values[findex].Values = value;

                        found = true;
                        break;

                    }
                }

                if(!found)
                {
                    sensor_values.Add(new Fill_Value_Grid() { discription = disc, Values = value, Device__Status = status, RX__date = date, RX__time = time, Device__IP = ip, Device__ID = id });
                }
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                real_value_table.ItemsSource = null;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                real_value_table.ItemsSource = sensor_values;
                
            }));
        }

        /// <summary>
        /// Sends GetDeviceInfo with a 2 s timeout and decodes the reply with DeviceInfoCodec. It
        /// throws when the client or port is missing, the payload is empty or cannot be decoded, or
        /// the product name is blank, so ConnectDeviceAsync can retry on any exception. A device
        /// that reports the IoT settings capability is also marked as having Wi-Fi.
        /// </summary>
        private async System.Threading.Tasks.Task<torbedex.Protocol.DeviceInfo> GetDeviceInfoAsync()
        {
            if (protocolClient == null)
            {
                throw new InvalidOperationException("Protocol client is not initialized.");
            }

            if (ser_port == null || !ser_port.IsOpen)
            {
                throw new InvalidOperationException("USB device is not connected.");
            }

            // The device must identify itself before any capability-specific
            // command is sent.
            torbedex.Protocol.ProtocolResponse response =
                await protocolClient.SendRequestAsync(
                    torbedex.Protocol.ProtocolCommand.GetDeviceInfo,
                    null,
                    timeoutMs: 2000);

            if (response.Payload == null || response.Payload.Length == 0)
            {
                throw new InvalidOperationException(
                    "Device returned an empty device-info payload.");
            }

            torbedex.Protocol.DeviceInfo info =
                torbedex.Settings.DeviceInfoCodec.Decode(response.Payload);

            if (info == null)
            {
                throw new InvalidOperationException(
                    "Could not decode device information.");
            }

            if (string.IsNullOrWhiteSpace(info.ProductName))
            {
                throw new InvalidOperationException(
                    "Device information does not contain a product name.");
            }

            // The flags are combined with |=, so the IotSettings bit adds Wifi without clearing
            // other bits; Capabilities holding only IotSettings becomes IotSettings | Wifi.
            if ((info.Capabilities &
                 torbedex.Protocol.DeviceCapabilities.IotSettings) != 0)
            {
                info.Capabilities |=
                    torbedex.Protocol.DeviceCapabilities.Wifi;
            }

            return info;
        }

        /// <summary>
        /// Sends GetIotSettings with a 2 s timeout. An empty payload throws here; decoding errors
        /// come from IotSettingsCodec. ConnectDeviceAsync calls it only when
        /// deviceInfo.SupportsIotSettings is true.
        /// </summary>
        private async System.Threading.Tasks.Task<torbedex.Protocol.IotSettings>
            GetIotSettingsAsync()
        {
            // This must be called only after GetDeviceInfoAsync has confirmed that
            // the firmware supports the IoT settings capability bit.
            torbedex.Protocol.ProtocolResponse response =
                await protocolClient.SendRequestAsync(
                    torbedex.Protocol.ProtocolCommand.GetIotSettings,
                    null,
                    timeoutMs: 2000);

            if (response.Payload == null || response.Payload.Length == 0)
            {
                throw new InvalidOperationException(
                    "Device returned an empty IoT settings payload.");
            }

            return torbedex.Protocol.IotSettingsCodec.Decode(response.Payload);
        }

        /// <summary>
        /// Encodes the settings, passing the flag argument true to IotSettingsCodec.Encode, and
        /// sends SetIotSettings with a 5 s timeout. The caller's object has its password emptied
        /// only after the request returns; if the send throws, the object keeps its password.
        /// </summary>
        private async System.Threading.Tasks.Task SetIotSettingsAsync(
            torbedex.Protocol.IotSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            byte[] payload =
                torbedex.Protocol.IotSettingsCodec.Encode(settings, true);

            await protocolClient.SendRequestAsync(
                torbedex.Protocol.ProtocolCommand.SetIotSettings,
                payload,
                timeoutMs: 5000);

            // Never keep Wi-Fi passwords in volatile UI models after application.
            settings.WifiPassword = string.Empty;
        }

        /// <summary>
        /// Requests the common settings from the currently connected device
        /// through the USB binary protocol.
        /// </summary>
        private async System.Threading.Tasks.Task<torbedex.Settings.DeviceSettings>
            GetDeviceSettingsAsync()
        {
            // 2 s timeout; an empty payload counts as a failure so ConnectDeviceAsync can retry
            // the request.
            torbedex.Protocol.ProtocolResponse response =
                await protocolClient.SendRequestAsync(
                    torbedex.Protocol.ProtocolCommand.GetCommonSettings,
                    null,
                    timeoutMs: 2000);

            if (response.Payload == null || response.Payload.Length == 0)
            {
                throw new InvalidOperationException(
                    "Device returned an empty settings payload.");
            }

            return torbedex.Settings.DeviceSettingsCodec.Decode(response.Payload);
        }

        /// <summary>
        /// Full connect sequence. The port is opened with up to 10 tries 300 ms apart, the device
        /// gets 150 ms and its input is flushed, then device info, common settings and, when
        /// supported, IoT settings are read with up to 3 tries 200 ms apart each. Only after all
        /// reads succeed are the realtime controller, currentDeviceSettings and the labels updated.
        /// Any failure closes the port, resets the shown fields and cached settings, and shows the
        /// error with its inner message; the wait bar and button are restored in finally.
        /// </summary>
        private async System.Threading.Tasks.Task ConnectDeviceAsync()
        {
            wait.IsIndeterminate = true;
            wait.Visibility = Visibility.Visible;
            // Disabling the button stops a second click from starting a parallel connect.
            btn_con.IsEnabled = false;

            device_table.Visibility = Visibility.Hidden;
            // Old rows and IoT settings are cleared before the attempt, so a failed connect does
            // not show data from a previous device.
            parameterGridItems.Clear();
            currentIotSettings = null;
            wifi_par.Visibility = Visibility.Collapsed;

            model.Text = "-";
            id.Text = "-";
            parameters.Text = "-";
            device_time.Text = "-";

            try
            {
                device_con = 0;
                error = false;

                // initializing the USB CDC interface may take a moment
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    // device(state.init) reports failure through device_con rather than by
                    // throwing, so each try checks the flag and the port. Ten tries 300 ms apart
                    // give the CDC port roughly three seconds to appear.
                    device(state.init, null);

                    if (device_con != 0 && ser_port != null && ser_port.IsOpen)
                    {
                        break;
                    }

                    await System.Threading.Tasks.Task.Delay(300);
                }

                // After ten failed tries the port was never opened; the catch below turns this
                // into the connection error message.
                if (device_con == 0 || ser_port == null || !ser_port.IsOpen)
                {
                    throw new InvalidOperationException("USB DataLogger was not found.");
                }

                // give the device a short moment after USB enumeration
                await System.Threading.Tasks.Task.Delay(150);

                lock (serialLock)
                {
                    if (ser_port.IsOpen)
                    {
                        // Drops bytes the device sent while enumerating, so the first
                        // GetDeviceInfo reply is not preceded by leftovers.
                        ser_port.DiscardInBuffer();
                    }
                }

                deviceInfo = null;
                Exception lastDeviceInfoError = null;

                // Three tries; a successful decode breaks out at once, and each failure keeps its
                // exception for the message.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        deviceInfo = await GetDeviceInfoAsync();
                        break;
                    }
                    catch (Exception deviceInfoException)
                    {
                        lastDeviceInfoError = deviceInfoException;

                        // The port opened; the device just failed to return valid
                        // protocol information within this attempt's timeout.
                        if (attempt < 2)
                        {
                            // No pause after the last try, so a total failure reports without an
                            // extra wait.
                            await System.Threading.Tasks.Task.Delay(200);
                        }
                    }
                }

                // The last error becomes the inner exception, which the catch below appends to the
                // shown message.
                if (deviceInfo == null)
                {
                    if (lastDeviceInfoError != null)
                    {
                        throw new InvalidOperationException(
                            "USB connection was opened, but the DataLogger did not return valid device information.",
                            lastDeviceInfoError);
                    }

                    throw new InvalidOperationException("Could not read DataLogger information.");
                }

                if (string.IsNullOrWhiteSpace(deviceInfo.ProductName))
                {
                    throw new InvalidOperationException("DataLogger returned an empty product name.");
                }

                torbedex.Settings.DeviceSettings settings = null;
                Exception lastSettingsError = null;

                // Same three-try pattern for common settings, which carry the parameter list and
                // periods.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        settings = await GetDeviceSettingsAsync();
                        break;
                    }
                    catch (Exception settingsException)
                    {
                        lastSettingsError = settingsException;

                        // small pause between retries to let the device settle
                        if (attempt < 2)
                        {
                            await System.Threading.Tasks.Task.Delay(200);
                        }
                    }
                }

                if (settings == null)
                {
                    if (lastSettingsError != null)
                    {
                        throw new InvalidOperationException(
                            "USB connection was opened, but the DataLogger did not return valid settings.",
                            lastSettingsError);
                    }

                    throw new InvalidOperationException("Could not read DataLogger settings.");
                }

                // A settings object without a parameter list is rejected, since the grid, the
                // realtime controller and the log download all read that list.
                if (settings.Parameters == null)
                {
                    throw new InvalidOperationException("DataLogger returned no parameter list.");
                }


                torbedex.Protocol.IotSettings iotSettings = null;

                // IoT settings are requested only when the device reports the capability; on a
                // device without it the request is not sent at all.
                if (deviceInfo.SupportsIotSettings)
                {
                    Exception lastIotSettingsError = null;

                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            iotSettings = await GetIotSettingsAsync();
                            break;
                        }
                        catch (Exception iotException)
                        {
                            lastIotSettingsError = iotException;

                            if (attempt < 2)
                            {
                                await System.Threading.Tasks.Task.Delay(200);
                            }
                        }
                    }

                    if (iotSettings == null)
                    {
                        if (lastIotSettingsError != null)
                        {
                            throw new InvalidOperationException(
                                "The DataLogger supports Wi-Fi/IoT, but did not return valid IoT settings.",
                                lastIotSettingsError);
                        }

                        throw new InvalidOperationException("Could not read DataLogger IoT settings.");
                    }

                    // Stored and shown only after a successful read; a failed IoT read throws
                    // above and aborts the whole connect.
                    currentIotSettings = iotSettings;
                    LoadIotSettingsToUi(iotSettings);
                    wifi_par.Visibility = Visibility.Visible;
                }
                else
                {
                    currentIotSettings = null;
                    wifi_par.Visibility = Visibility.Collapsed;
                }

                // Stored before Configure and LoadSettingsToUi, so anything reached while the UI
                // is loaded already sees the new device.
                currentDeviceSettings = settings;
                realtimeController.Configure(currentDeviceSettings);
                LoadSettingsToUi(settings, deviceInfo);

                model.Text = deviceInfo.ProductName;
                id.Text = settings.DeviceId ?? string.Empty;

                // Blank or null names are left out, names are joined one per line, and an empty
                // result shows "-".
                StringBuilder parameterList = new StringBuilder();
                for (int i = 0; i < settings.Parameters.Count; i++)
                {
                    torbedex.Settings.DeviceParameterSettings param = settings.Parameters[i];
                    if (param == null || string.IsNullOrWhiteSpace(param.Name))
                    {
                        continue;
                    }

                    if (parameterList.Length > 0)
                    {
                        parameterList.AppendLine();
                    }

                    parameterList.Append(param.Name);
                }

                parameters.Text = parameterList.Length > 0
                    ? parameterList.ToString()
                    : "-";

                // A null clock shows "-", an all-zero clock "Not set"; otherwise each field is
                // zero-padded, four digits for the year and two for the rest.
                if (settings.DateTime == null)
                {
                    device_time.Text = "-";
                }
                else if (settings.DateTime.Year == 0 &&
                         settings.DateTime.Month == 0 &&
                         settings.DateTime.Day == 0 &&
                         settings.DateTime.Hour == 0 &&
                         settings.DateTime.Minute == 0 &&
                         settings.DateTime.Second == 0)
                {
                    device_time.Text = "Not set";
                }
                else
                {
                    device_time.Text =
                        string.Format(
                            "{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
                            settings.DateTime.Year,
                            settings.DateTime.Month,
                            settings.DateTime.Day,
                            settings.DateTime.Hour,
                            settings.DateTime.Minute,
                            settings.DateTime.Second);
                }

                btn_con.Content = "Disconnect";
                device_table.Visibility = Visibility.Visible;
                // Set last, once every read and UI update has succeeded.
                device_con = 1;
            }
            catch (Exception ex)
            {
                try
                {
                    // Closing is attempted even if the port never opened; its own failure is
                    // ignored so the reset below always runs.
                    device(state.close, null);
                }
                catch
                {
                }

                device_con = 0;
                currentDeviceSettings = null;
                currentIotSettings = null;
                wifi_par.Visibility = Visibility.Collapsed;
                parameterGridItems.Clear();

                model.Text = "-";
                id.Text = "-";
                parameters.Text = "-";
                device_time.Text = "-";

                btn_con.Content = "Connect";
                device_table.Visibility = Visibility.Hidden;

                // The inner exception usually carries the specific reason from the last retry, so
                // it is shown under the summary.
                string message = ex.Message;
                if (ex.InnerException != null)
                {
                    message += "\r\n\r\n" + ex.InnerException.Message;
                }

                System.Windows.MessageBox.Show(
                    message,
                    "Connection Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                // Runs on success and failure alike, so the button is enabled again in both cases.
                wait.IsIndeterminate = false;
                wait.Visibility = Visibility.Hidden;
                btn_con.IsEnabled = true;
            }
        }

        /// <summary>
        /// Toggles on the button text. "Connect" runs ConnectDeviceAsync; any other text first
        /// stops USB real-time reading, then closes the port and clears the settings, grid rows and
        /// real-time rows before showing the disconnect message.
        /// </summary>
        private async void enter_setting(object sender, RoutedEventArgs e)
        {
            if (btn_con.Content.ToString() == "Connect")
            {
                await ConnectDeviceAsync();
            }
            else
            {
                await StopUsbRealtimeForDisconnectAsync();
                device(state.close, null);
                currentDeviceSettings = null;
                parameterGridItems.Clear();
                realtimeController.Clear();
                device_con = 0;

                btn_con.Content = "Connect";
                device_table.Visibility = Visibility.Hidden;

                System.Windows.MessageBox.Show(
                    "Device Disconnected",
                    "",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// DisplayIndex is the on-screen position, so if the user reorders the columns the lock
        /// follows position 0 rather than a particular column.
        /// </summary>
        private void sensor_table_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
             if (e.Column.DisplayIndex == 0)
                e.Cancel = true;
            // this locks the probe name from change

        }
         DataRowView rowBeingEdited;
        private void sensor_table_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        /// <summary>
        /// Ends the edit of rowBeingEdited when the current cell moves; nothing happens while it is
        /// null.
        /// </summary>
        private void sensor_table_CurrentCellChanged(object sender, EventArgs e)
        {
            if (rowBeingEdited != null)
            {
                rowBeingEdited.EndEdit();
            }
        }

        private void sensor_table_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
        }


        /// <summary>
        /// Builds the older text settings command: a fixed prefix, the device id, a min;max pair
        /// per probe, the measuring time in seconds, the logging count, the password, the alarm
        /// windows and the offsets, each section ended by '*'. GSM models add a block with option
        /// flags, APN, three phone numbers, the send count, a fixed server address and a sleep
        /// letter; the text ends with a fixed end marker. A failed check shows a message and
        /// returns null, while an exception shows its message and returns the text built so far.
        /// </summary>
        public string create_setting()
        {
            StringBuilder setting_str = new StringBuilder();
            try
            {
                setting_str.Append("aepcon");
                setting_str.Append(logger_par.device_id + "*");
                // The loop bound is sensor_ranges_max.Length; sensor_grid and sensor_ranges_min
                // must have at least as many entries.
                for (int i = 0; i < logger_par.sensor_ranges_max.Length; i++)
                {
                    logger_par.sensor_ranges_min[i] = sensor_grid[i].Alarm__Range__Min.ToString();
                    logger_par.sensor_ranges_max[i] = sensor_grid[i].Alarm__Range__Max.ToString();
                    setting_str.Append(logger_par.sensor_ranges_min[i] + ";");
                    setting_str.Append(logger_par.sensor_ranges_max[i] +";");
                }
                if (tb_reftime.Text.Length < 1)
                {
                    System.Windows.MessageBox.Show("'Device Measuring Time' can not be empty", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return null;
                }
                double temp_time = double.Parse(tb_reftime.Text);
                // The unit index is used as a power of 60: index 0 keeps seconds, 1 multiplies by
                // 60, 2 by 3600. For example 5 with index 1 gives 300 s.
                temp_time = temp_time * (Math.Pow(60, cb_time_unit.SelectedIndex));
                if (temp_time == 0)
                {
                    System.Windows.MessageBox.Show("'Device Measuring Time' Can not be Zero ", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return null;
                }
                // Convert.ToUInt32 rounds to the nearest whole number with ties to even, so 2.5 s
                // becomes 2 and 3.5 s becomes 4.
                logger_par.ref_time = Convert.ToUInt32(temp_time).ToString();
                setting_str.Append("*");
                setting_str.Append(logger_par.ref_time);
                setting_str.Append("*");
                temp_time = double.Parse(tb_logg_time.Text);
                temp_time = temp_time * (Math.Pow(60, cb_logg_time_unit.SelectedIndex));
                // Only a lower bound is checked here: a logging time below the measuring time is
                // refused.
                if (temp_time < Convert.ToUInt32(logger_par.ref_time))
                {
                    System.Windows.MessageBox.Show("Minimum Value For 'Data Logging Time' Must Be an integer multiple  of the 'Device Measuring Time'", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return null;
                }
                // Integer division gives the number of measuring periods per logging period:
                // logging 600 s over measuring 60 s gives 10, and 650 s also gives 10.
                uint temp = Convert.ToUInt32(temp_time) / Convert.ToUInt32(logger_par.ref_time);
                logger_par.logg_cnt = temp.ToString();
                setting_str.Append(temp.ToString());
                setting_str.Append("*");
                setting_str.Append(logger_par.device_pass);
                setting_str.Append("*");
                for (int i = 0; i < logger_par.sensor_ranges_max.Length; i++)
                {
                    logger_par.alarm_windows[i] = sensor_grid[i].Alarm__Window.ToString();
                    setting_str.Append(logger_par.alarm_windows[i] + ";");
                }
                setting_str.Append("*");
                for (int i = 0; i < logger_par.sensor_ranges_max.Length; i++)
                {
                    logger_par.offsets[i] = sensor_grid[i].Offset.ToString();
                    setting_str.Append(logger_par.offsets[i] + ";");
                }
                setting_str.Append("*");
                // Only models whose name contains "GSM" get the GSM block.
                if (logger_par.device_model.Contains("GSM"))
                {
                    // temp_l packs the options as bits: 1 for cloud, 2 for SMS interval, and the
                    // alarm action as 4, 8 or 12 (both bits). Cloud plus alarm action index 2
                    // gives 1 | 12 = 13.
                    int temp_l = 0;
                    if (cb_cloud.IsChecked == true)
                    {
                        temp_l = temp_l | 1;
                    }
                    if (cb_sms_interval.IsChecked == true)
                    {
                        temp_l = temp_l | 2;
                    }
                    if (cb_alarm_manager.IsChecked == true)
                    {
                        if (cb_alarm_action.SelectedIndex == 0)
                        {
                            temp_l = temp_l | 4;
                        }
                        if (cb_alarm_action.SelectedIndex == 1)
                        {
                            temp_l = temp_l | 8;
                        }
                        if (cb_alarm_action.SelectedIndex == 2)
                        {
                            temp_l = temp_l | 12;
                        }
                        // Any alarm action other than index 1 requires cloud to be enabled.
                        if (cb_cloud.IsChecked == false && cb_alarm_action.SelectedIndex != 1)
                        {
                            System.Windows.MessageBox.Show("Using 'Send To Server' Option for 'Alarm Action' Needs Cloud Service to be enable", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        if (cb_cloud.IsChecked == true && tb_apn.Text.Length < 2)
                        {
                            System.Windows.MessageBox.Show("APN Name Cant not be empty", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        if (cb_cloud.IsChecked == true && tb_rec_send.Text.Length == 0)
                        {
                            System.Windows.MessageBox.Show("Send Interval Time can not be empty", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        if (cb_sms_interval.IsChecked == true && tb_rec_send.Text.Length == 0)
                        {
                            System.Windows.MessageBox.Show("Send Interval Time can not be empty", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        // & evaluates both conditions; an alarm action above index 0 needs a phone
                        // number of at least five characters.
                        if (cb_alarm_action.SelectedIndex>0 &tb_ph1.Text.Length<5)
                        {
                            System.Windows.MessageBox.Show("Please Enter Valid Phone Number ", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        
                    }
                    if (cb_gsm_sleep.IsChecked== true)
                    {
                        logger_par.sleep_en = "E";
                    }
                    else
                    {
                        logger_par.sleep_en = "D";
                    }
                    logger_par.gsm_gprs = temp_l.ToString();
                    logger_par.apn = tb_apn.Text;
                    // The phone boxes are copied into the array early only when it has more than
                    // five entries; otherwise an enabled SMS interval is refused.
                    if (logger_par.phones.Length > 5)
                    {
                        logger_par.phones[0] = tb_ph1.Text;
                    }
                    else
                    {
                        if(cb_sms_interval.IsChecked== true)
                        {
                            System.Windows.MessageBox.Show("Please Enter a phone number in Phone 1 Box as first SMS recipient", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        
                    }
                    if (logger_par.phones.Length > 5)
                    {
                        logger_par.phones[1] = tb_ph2.Text;
                    }
                    if (logger_par.phones.Length > 5)
                    {
                        logger_par.phones[2] = tb_ph3.Text;
                    }
                    
                    // (temp_l & 0x3) is non-zero when cloud or SMS interval is on, the two options
                    // that need a send interval.
                    if ((temp_l & 0x3) > 0)
                    {
                        if(tb_rec_send.Text== null)
                        {
                            System.Windows.MessageBox.Show("Send interval Time can not be empty", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        double temp_send = double.Parse(tb_rec_send.Text);
                        temp_send = temp_send * (Math.Pow(60, cm_gsm_time_unit.SelectedIndex));
                        // The send interval must be at least twice the measuring time; with
                        // measuring 60 s it must be 120 s or more.
                        if (temp_send < 2*Convert.ToUInt32(logger_par.ref_time))
                        {
                            System.Windows.MessageBox.Show("Minimum Value For 'Send Interval Time' Must Be Twice the 'Device Measuring Time' in General Setting ", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        // Converted to measuring periods and then to logged records: 3600 s over
                        // 60 s is 60 periods, and with logg_cnt 10 that gives 6 records per send.
                        temp_send = temp_send / Convert.ToUInt32(logger_par.ref_time);
                        if(temp_send<Convert.ToUInt32(logger_par.logg_cnt))
                        {
                            System.Windows.MessageBox.Show("Minimum Value For 'Send Interval Time' Must Be an integer multiple  of the 'Data Logging Time' in General Setting ", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }   
                        temp_send = temp_send/ Convert.ToUInt32(logger_par.logg_cnt);
                        logger_par.record_to_send = Convert.ToUInt32(temp_send).ToString();
                        
                    }
                    setting_str.Append(logger_par.gsm_gprs);
                    setting_str.Append("*");
                    setting_str.Append(logger_par.apn);
                    setting_str.Append("*");
                    // Slots 0 to 2 are assigned here in every case, so the phones array must hold
                    // at least three entries.
                    logger_par.phones[0] = tb_ph1.Text;
                    logger_par.phones[1] = tb_ph2.Text;
                    logger_par.phones[2] = tb_ph3.Text;
                    for (int i = 0; i < 3; i++)
                    {
                        setting_str.Append(logger_par.phones[i] + ";");
                    }
                    // The server address is a fixed value, not taken from the form.
                    logger_par.ip = "http://www.welvilia.com.tr/api/group";
                    setting_str.Append("*");
                    setting_str.Append(logger_par.record_to_send);
                    setting_str.Append("*");
                    setting_str.Append(logger_par.ip);
                    setting_str.Append("*");
                    setting_str.Append(logger_par.sleep_en);
                    setting_str.Append("*");

                }
                // The end marker closes the text for every model, with or without the GSM block.
                setting_str.Append("end");
            }

            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);

            }
            return setting_str.ToString();
        }

        /// <summary>
        /// Validates the form and builds a complete DeviceSettings from currentDeviceSettings plus
        /// the edited periods and grid rows, sends it with SetCommonSettings (3 s timeout), then
        /// reads the settings back and reloads the time boxes, grid and realtime controller from
        /// what the device returned. It refuses while USB real-time runs or when no device is
        /// connected. Any error is shown, and currentDeviceSettings changes only after the
        /// read-back succeeds.
        /// </summary>
        private async void save_setting(object sender, RoutedEventArgs e)
        {
            if (real_value_read)
            {
                System.Windows.MessageBox.Show(
                    "Please stop real-time reading first.",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (currentDeviceSettings == null ||
                protocolClient == null ||
                ser_port == null ||
                !ser_port.IsOpen)
            {
                System.Windows.MessageBox.Show(
                    "No DataLogger is connected.",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            try
            {
                // Committing the cell and then the row pushes a value still being typed into its
                // ParameterGridItem before the rows are read.
                sensor_table.CommitEdit(
                    DataGridEditingUnit.Cell,
                    true);

                sensor_table.CommitEdit(
                    DataGridEditingUnit.Row,
                    true);

                // Both periods are converted to whole milliseconds by ReadTimeFromUiMs, which
                // throws with the field name on bad input.
                uint samplingPeriodMs =
                    ReadTimeFromUiMs(
                        tb_reftime,
                        cb_time_unit,
                        "Device Measuring Time");

                uint loggingPeriodMs =
                    ReadTimeFromUiMs(
                        tb_logg_time,
                        cb_logg_time_unit,
                        "Data Logging Time");

                // Measuring 2 s with logging 1 s is refused here.
                if (loggingPeriodMs < samplingPeriodMs)
                {
                    throw new InvalidOperationException(
                        "Data Logging Time cannot be smaller than Device Measuring Time.");
                }

                // Measuring 2 s with logging 5 s is refused, since 5000 % 2000 = 1000; logging 6 s
                // passes.
                if (loggingPeriodMs % samplingPeriodMs != 0)
                {
                    throw new InvalidOperationException(
                        "Data Logging Time must be an integer multiple of Device Measuring Time.");
                }

                // The row count must equal the count the device reported, so a grid from another
                // device cannot be written.
                if (parameterGridItems.Count != currentDeviceSettings.ParameterCount)
                {
                    throw new InvalidOperationException(
                        "Parameter count in the table does not match the connected device.");
                }

                // Identity, revision and clock fields are copied unchanged from the last read;
                // only the periods and parameters come from the form.
                torbedex.Settings.DeviceSettings settingsToWrite =
                    new torbedex.Settings.DeviceSettings
                    {
                        SchemaVersion = currentDeviceSettings.SchemaVersion,
                        DeviceModel = currentDeviceSettings.DeviceModel,
                        ConfigRevision = currentDeviceSettings.ConfigRevision,

                        // The GUI does not expose a root Device ID field; preserve
                        // the value already read from the device.
                        DeviceId = currentDeviceSettings.DeviceId ?? string.Empty,

                        DateTime = currentDeviceSettings.DateTime,

                        SamplingPeriodMs = samplingPeriodMs,
                        LoggingPeriodMs = loggingPeriodMs,

                        ParameterCount = currentDeviceSettings.ParameterCount,
                        Parameters = new List<torbedex.Settings.DeviceParameterSettings>()
                    };

                // Rows are written in Number order whatever order the grid shows them in.
                foreach (ParameterGridItem item in parameterGridItems.OrderBy(p => p.Number))
                {
                    if (item == null)
                    {
                        throw new InvalidOperationException(
                            "Parameter table contains an invalid row.");
                    }

                    // For built-in sensors the external type is None and the signal and value
                    // scaling are written as zeros, and ExternalEnabled also requires IsExternal.
                    // Every numeric field passes through CheckedFloat, which stops the save with
                    // the field and parameter number on a value that does not fit a float.
                    settingsToWrite.Parameters.Add(
                        new torbedex.Settings.DeviceParameterSettings
                        {
                            Number = item.Number,
                            Name = item.Name ?? string.Empty,
                            SensorSource = item.SensorSource,
                            ExternalSensorType =
                                item.IsExternal ?
                                    item.ExternalSensorType :
                                    (byte)torbedex.Settings.ExternalSensorType.None,
                            SignalMin =
                                item.IsExternal ?
                                    CheckedFloat(item.SignalMin, "Signal Min", item.Number) :
                                    0.0f,
                            SignalMax =
                                item.IsExternal ?
                                    CheckedFloat(item.SignalMax, "Signal Max", item.Number) :
                                    0.0f,
                            ValueMin =
                                item.IsExternal ?
                                    CheckedFloat(item.ValueMin, "Value Min", item.Number) :
                                    0.0f,
                            ValueMax =
                                item.IsExternal ?
                                    CheckedFloat(item.ValueMax, "Value Max", item.Number) :
                                    0.0f,
                            ExternalEnabled = item.IsExternal && item.ExternalEnabled,
                            Unit = item.Unit ?? string.Empty,
                            NormalMin = CheckedFloat(item.AlarmMin, "Alarm Min", item.Number),
                            NormalMax = CheckedFloat(item.AlarmMax, "Alarm Max", item.Number),
                            AlarmWindow = CheckedFloat(item.AlarmWindow, "Alarm Window", item.Number),
                            AlarmEnabled = item.AlarmEnabled,
                            Offset = CheckedFloat(item.Offset, "Offset", item.Number),
                            CloudStreamId = item.CloudStreamId
                        });
                }

                // Encoding happens before the button is disabled; finally re-enables it on every
                // path.
                byte[] commonPayload =
                    torbedex.Settings.DeviceSettingsCodec.Encode(settingsToWrite);

                save.IsEnabled = false;

                // The new settings are sent as one command; a timeout or error reply throws into
                // the catch below before anything local changes.
                await protocolClient.SendRequestAsync(
                    torbedex.Protocol.ProtocolCommand.SetCommonSettings,
                    commonPayload,
                    timeoutMs: 3000);

                // Reread the stored values so that the GUI displays exactly
                // what was persisted.
                torbedex.Settings.DeviceSettings reloaded =
                    await GetDeviceSettingsAsync();

                // The read-back replaces the cached settings, and the controller is configured
                // with them for later real-time reads.
                currentDeviceSettings = reloaded;
                realtimeController.Configure(currentDeviceSettings);

                // The time boxes show the periods as the device stored them, in the unit
                // SetTimeValueToUi picks.
                SetTimeValueToUi(
                    reloaded.SamplingPeriodMs,
                    tb_reftime,
                    cb_time_unit);

                SetTimeValueToUi(
                    reloaded.LoggingPeriodMs,
                    tb_logg_time,
                    cb_logg_time_unit);

                // The grid is rebuilt from the read-back, so row numbers and values match the
                // stored settings.
                LoadParametersToGrid(reloaded);

                System.Windows.MessageBox.Show(
                    "Settings updated successfully.",
                    "Setting Result",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "Setting Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                save.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads a positive number from the box, trying the current culture and then the invariant
        /// one, and scales it by the unit combo: index 0 seconds, 1 minutes, 2 hours. The result is
        /// rounded half away from zero to whole milliseconds and must lie between 1 and
        /// uint.MaxValue. "1.5" with minutes gives 90,000; "0.0004" with seconds rounds to 0 and is
        /// refused.
        /// </summary>
        private uint ReadTimeFromUiMs(
            System.Windows.Controls.TextBox textBox,
            System.Windows.Controls.ComboBox unitCombo,
            string fieldName)
        {
            string text = (textBox.Text ?? string.Empty).Trim();

            if (text.Length == 0)
            {
                throw new InvalidOperationException(
                    fieldName + " cannot be empty.");
            }

            // NumberStyles.Float allows no group separators, so on a comma-decimal system "1,5"
            // parses in the first attempt and "1.5" in the invariant one; both give 1.5.
            if (!decimal.TryParse(
                    text,
                    System.Globalization.NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out decimal value) &&
                !decimal.TryParse(
                    text,
                    System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value))
            {
                throw new InvalidOperationException(
                    fieldName + " is not a valid number.");
            }

            // Zero and negative values are refused before scaling.
            if (value <= 0)
            {
                throw new InvalidOperationException(
                    fieldName + " must be greater than zero.");
            }

            decimal multiplier;

            // Any index other than 0, 1 or 2, including no selection (-1), is refused.
            switch (unitCombo.SelectedIndex)
            {
                case 0: // seconds
                    multiplier = 1000m;
                    break;

                case 1: // minutes
                    multiplier = 60m * 1000m;
                    break;

                case 2: // hours
                    multiplier = 3600m * 1000m;
                    break;

                default:
                    throw new InvalidOperationException(
                        "Invalid time unit selected for " + fieldName + ".");
            }

            // Rounding happens on the scaled value, so 0.0005 s gives 0.5 ms, which rounds away
            // from zero to 1 ms.
            decimal milliseconds = decimal.Round(
                value * multiplier,
                0,
                MidpointRounding.AwayFromZero);

            // The upper bound is about 49.7 days; 1200 hours is 4,320,000,000 ms and is refused.
            if (milliseconds < 1 || milliseconds > uint.MaxValue)
            {
                throw new InvalidOperationException(
                    fieldName + " is outside the supported range.");
            }

            return (uint)milliseconds;
        }

        /// <summary>
        /// Narrows a grid double to float. NaN, infinities and values beyond the float range throw
        /// with the field and parameter number, so 1e39 entered as Offset for parameter 2 reports
        /// "Offset for parameter 2 is invalid."; values in range are rounded to the nearest float.
        /// </summary>
        private float CheckedFloat(
            double value,
            string fieldName,
            byte parameterNumber)
        {
            if (double.IsNaN(value) ||
                double.IsInfinity(value) ||
                value > float.MaxValue ||
                value < float.MinValue)
            {
                throw new InvalidOperationException(
                    fieldName +
                    " for parameter " +
                    parameterNumber.ToString(CultureInfo.InvariantCulture) +
                    " is invalid.");
            }

            return (float)value;
        }

        /// <summary>
        /// Checking enables the send interval box; unchecking leaves it as it is.
        /// </summary>
        private void cb_sms_interval_Checked(object sender, RoutedEventArgs e)
        {
            if (cb_sms_interval.IsChecked == true)
            {
                tb_rec_send.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same as the SMS handler: cloud needs a send interval, so checking enables the box.
        /// </summary>
        private void cb_cloud_Checked(object sender, RoutedEventArgs e)
        {
            if (cb_cloud.IsChecked == true)
            {
                tb_rec_send.IsEnabled = true;
            }

        }

        /// <summary>
        /// The alarm action can be chosen only while the alarm manager box is checked.
        /// </summary>
        private void cb_alarm_manager_Checked(object sender, RoutedEventArgs e)
        {
           if(cb_alarm_manager.IsChecked== true)
            {
                cb_alarm_action.IsEnabled = true;
            }
           else
            {
                cb_alarm_action.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sends the PC's current local time, encoded by DeviceTimeCodec, with a 2 s timeout. On
        /// success that same time is shown as the device time without reading the clock back.
        /// </summary>
        private async void bt_set_time_Click(object sender, RoutedEventArgs e)
        {
            if (real_value_read)
            {
                System.Windows.MessageBox.Show(
                    "Please Stop Real-Time Reading First",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (device_con == 0 ||
                protocolClient == null ||
                ser_port == null ||
                !ser_port.IsOpen)
            {
                System.Windows.MessageBox.Show(
                    "Please Connect To Device",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            try
            {
                // Local time, not UTC, is what the device receives.
                DateTime localTime = DateTime.Now;

                byte[] timePayload =
                    torbedex.Settings.DeviceTimeCodec.Encode(localTime);

                await protocolClient.SendRequestAsync(
                    torbedex.Protocol.ProtocolCommand.SetDeviceTime,
                    timePayload,
                    timeoutMs: 2000);

                device_time.Text =
                    localTime.ToString("yyyy-MM-dd HH:mm:ss");

                System.Windows.MessageBox.Show(
                    "Device time synchronized successfully.",
                    "Time Setting",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "Time Setting Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            
        }
        /// <summary>
        /// Returns the first IPv4 address that DNS gives for this host name, in the resolver's
        /// order, and throws when there is none; the constructor catches that.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }
        /// <summary>
        /// Returns the IPv4 unicast address of an up interface of the given type that has a
        /// gateway. Later matches overwrite earlier ones, so the last one found wins; no match
        /// gives an empty string.
        /// </summary>
        private static string GetLocalIPv4(NetworkInterfaceType _type)
        {
            string output = "";
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties adapterProperties = item.GetIPProperties();

                    if (adapterProperties.GatewayAddresses.FirstOrDefault() != null)
                    {
                        foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                output = ip.Address.ToString();
                            }
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Loop condition of the TCP server; the listener callbacks read it through form1ref and
        /// stop accepting and receiving once it is false.
        /// </summary>
        bool server_started = false;
        /// <summary>
        /// Runs on tcp_thread and blocks inside StartListening until the server stops. form1ref is
        /// set first because the listener's static callbacks reach the window through it.
        /// </summary>
        public void start_server()
        {
            form1ref = this;
            server_started = true;
            AsynchronousSocketListener.StartListening();
        }

        Thread tcp_thread, gsm_test_thread;

        /// <summary>
        /// True while Filter By Date is checked; the text-protocol loops then keep only records
        /// between s_date and e_date.
        /// </summary>
        bool filter = false;
        /// <summary>
        /// Fetches a day range of cloud records with Basic authentication. s_date and e_date are
        /// filled only when Filter By Date is checked, which download_data requires for the cloud.
        /// </summary>
        public async Task<IList<DeviceGroups>> cloud_Data_Read()
        {
            // Each UI change below is posted with Dispatcher.Invoke, which keeps this method
            // callable from a background thread.
            error = false;
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
            new Action(delegate   ()
            {
                logged_table.ItemsSource = null;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = true;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Visible;
            }));
            strb.Clear();
            logged_values.Clear();
           // The base URL comes from the CloudUrl application setting and the query text is
           // appended directly, so the setting must end where the query begins, for example with
           // '?'.
           string request_link = System.Configuration.ConfigurationManager.AppSettings["CloudUrl"];
            DateTime to_date , from_date ;
            to_date = default(DateTime);
            from_date = default(DateTime);

            try
            {
                // Both bounds come from s_date and e_date in yy/MM/dd form, as stored by
                // d_filter_Checked.
                to_date = DateTime.ParseExact(e_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);
                from_date = DateTime.ParseExact(s_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);

            }
            catch (Exception)
            {

                // A parse failure stops here only when read_mem_type is 2; otherwise both dates
                // stay at the DateTime default and the request is still sent.
                if (read_mem_type == 2)
                {
                    System.Windows.MessageBox.Show("Selected Date Not Valid", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = true;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return null;
                }

            }
            string username = gl_var.cloud_user;
            string password = gl_var.cloud_password;
            string serial = gl_var.device_serial;
            // Dates are sent as yyyy.MM.dd, and the times span whole days from 00:00:00 to
            // 23:59:59, so both end dates are included.
            string _d1 = from_date.ToString("yyyy.MM.dd");
            string _d2 = to_date.ToString("yyyy.MM.dd");
            string _T1 = "00:00:00";
            string _T2 = "23:59:59";
            string rest = $"serial_num={serial}&fd={_d1}&td={_d2}&ft={_T1}&tt={_T2}";

            var handler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            // The credentials are sent as ASCII "user:password" in Base64 in a Basic Authorization
            // header on every request of this client.
            byte[] credentials_bytes = Encoding.ASCII.GetBytes(username + ":" + password);

            var client = new HttpClient(handler) {DefaultRequestHeaders = {Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials_bytes))}
            };
            Task<HttpResponseMessage> response = client.GetAsync(request_link + rest);
            await response;
            // A 401 clears the stored user name, so the next cloud download finds it shorter than
            // five characters and shows the Login_Credentials window again.
            if (response.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                string temp_Error = "Authentication to cloud Server Failed\r\nPlease Check Your Clour Account";
                gl_var.cloud_user = "";
                System.Windows.MessageBox.Show(temp_Error, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = true;
            }));
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    wait_download.Visibility = Visibility.Hidden;
                }));
                return null;
            }
            else if (response.Result.StatusCode != System.Net.HttpStatusCode.OK)
            {
                gl_var.cloud_user = "";
                System.Windows.MessageBox.Show(response.Result.ToString(), "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = true;
            }));
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    wait_download.Visibility = Visibility.Hidden;
                }));
                return null;
            }

            // The body must be a JSON array of DeviceGroups; ReadFromJsonAsync uses the
            // System.Net.Http.Json default options.
            IList<DeviceGroups> serializedResult = await response.Result.Content.ReadFromJsonAsync<IList<DeviceGroups>>();

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = true;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Hidden;
            }));
            return serializedResult;

        }

        /// <summary>
        /// Runs on a background thread. Each cloud record becomes a grid row whose date drops its
        /// first two characters and has dots turned into slashes, so a yyyy.MM.dd value becomes
        /// yy/MM/dd, the form show_charts parses. Rows are appended to logged_values, which
        /// cloud_Data_Read emptied before the request, and the grid is bound on the UI thread.
        /// </summary>
        public void fill_cloud_data()
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                logged_table.ItemsSource = null;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = true;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Visible;
            }));
            
            for (int i=0;i<groups.Count;i++)
            {
                logged_values.Add(new Fill_Logg_Grid() { Probe = groups[i].sensor_name, Value = groups[i].Value.ToString(), Status = groups[i].Status, Date=groups[i].Date.Substring(2).Replace('.','/'), Time=groups[i].Time});
                               
            }
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                logged_table.ItemsSource = logged_values;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = false;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Hidden;
            }));
        }
       
        /// <summary>
        /// Text-protocol download loop for a background thread. Each pass collects text in strb
        /// until the end marker appears or 15 checks 200 ms apart (about 3 s) pass without new
        /// text, then parses the records between "&amp;&amp;&amp;" and the end marker into rows.
        /// With read_mem_type 1 the pass repeats day by day across the date range; with 0 the rows
        /// are shown after one pass.
        /// </summary>
        void usb_Data_Read()
        {
            error = false;
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                logged_table.ItemsSource = null;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = true;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Visible;
            }));

            strb.Clear();
            logged_values.Clear();
            DateTime last_day;
            last_day = default(DateTime);
            DateTime current_day;
            current_day = default(DateTime);
            try
            {
                last_day = DateTime.ParseExact(e_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);
                current_day = DateTime.ParseExact(s_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {

                if (read_mem_type == 1)
                {
                    System.Windows.MessageBox.Show("Selected Date Not Valid", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = true;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }

            }
            // current_day advances before each pass and the loop runs while it does not pass
            // last_day, so a three-day range gives three passes.
            do
            {
                if (read_mem_type == 1)
                {
                    current_day = current_day.AddDays(1);

                    strb.Clear();
                }
                error = false;
                if (error)
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = false;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }
                readData = "";
                int y = 0;
                Thread.Sleep(100);
                error = false;
                if (error)
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = false;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }
                strb.Append(readData);
                // & evaluates both operands. The wait ends when the end marker has arrived or y
                // reaches 15; new text resets y, so only 15 idle checks in a row end it.
                while (!strb.ToString().Contains("aepack") & y < 15)
                {
                    Thread.Sleep(200);

                    // An error marker in new text, or the error flag, ends the wait early.
                    if (readData.Contains("aeperror") | error)
                    {

                        break;
                    }
                    if (data_in_serial > 0) y = 0;
                    if (readData.Length > 0)
                    {
                        strb.Append(readData);
                        readData = "";
                        y = 0;
                    }
                    y++;
                 }


                readData = strb.ToString();
            
                // A DataTable holds the rows so repeated timestamps can be found with a RowFilter
                // and the result sorted by Date.
                DataTable table1 = new DataTable();
               

                table1.Columns.Add("Probe", typeof(string));
                table1.Columns.Add("Value", typeof(string));
                table1.Columns.Add("Status", typeof(string));
                table1.Columns.Add("Date", typeof(DateTime));
                table1.Columns.Add("sdate", typeof(string));
                table1.Columns.Add("stime", typeof(string));

                if (readData.Contains("aepack") & !readData.Contains("aeperror"))
                {
                   

                    // The payload starts after the first "&&&" and ends before the end marker.
                    // Records are separated by ';' and fields within a record by '*'.
                    int start_index = readData.IndexOf("&&&", 0, readData.Length, StringComparison.CurrentCulture);
                    start_index = start_index + 3;
                    int end_index = readData.IndexOf("aepack", start_index, readData.Length - start_index, StringComparison.CurrentCulture);

                    if (readData.Contains(";"))
                    {

                        // Stopping at Length - 1 skips the piece after the final ';', which is
                        // empty when the payload ends with ';'.
                        string[] split1 = readData.Substring(start_index, end_index - start_index).Split(";".ToCharArray());
                        for (int i = 0; i < split1.Length - 1; i++)
                        {
                            try
                            {
                                string[] split2 = split1[i].Split("*".ToCharArray());
                               
                                // The last field of a record is its timestamp as 12 digits:
                                // characters 0-1, 2-3 and 4-5 give yy/MM/dd, and 6-7, 8-9 and
                                // 10-11 give HH:mm:ss.
                                int nol = split2.Length -1;

                                string sdate = split2[nol].Substring(0, 2) + "/" + split2[nol].Substring(2, 2) + "/" + split2[nol].Substring(4, 2);
                                string stime = split2[nol].Substring(6, 2) + ":" + split2[nol].Substring(8, 2) + ":" + split2[nol].Substring(10, 2);
                                DateTime record_date;
                                record_date = default(DateTime);
                                record_date = System.DateTime.ParseExact(sdate + " 00:00:00", "yy'/'MM'/'dd HH:mm:ss", CultureInfo.InvariantCulture);
                                // A time of 24:00:00 cannot be parsed, so it becomes 00:00:00 of
                                // the next day; the shifted date string is then used for the row
                                // and the filter.
                                if (stime == "24:00:00")
                                { record_date = record_date.AddDays(1);
                                    sdate=record_date.ToString("yy'/'MM'/'dd");
                                    stime = "00:00:00";
                                }
                                record_date = System.DateTime.ParseExact(sdate + " " + stime, "yy'/'MM'/'dd HH:mm:ss", CultureInfo.InvariantCulture);
                                

                                // A record whose timestamp already has rows in this table is
                                // skipped, so a record repeated in one reply appears once.
                                table1.DefaultView.RowFilter = "Date =#" + System.DateTime.ParseExact(sdate + " " + stime, "yy'/'MM'/'dd HH:mm:ss", CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "#";
                                if (table1.DefaultView.Count == 0)
                                {
                                    // Every field but the last is a sample: the first character is
                                    // the probe letter (A = index 0 in sensor_dis), the second the
                                    // status (H over range, L under range, anything else normal),
                                    // and the rest the value text. "CH12.5" is probe index 2,
                                    // Over_Range, value "12.5".
                                    for (int k = 0; k < split2.Length - 1; k++)
                                    {
                                        
                                        string temp_s = split2[k];
                                        // A leading NUL character is stripped before the fields
                                        // are read.
                                        if (temp_s[0] == 0)
                                        {
                                            temp_s = temp_s.TrimStart('\0');

                                        }
                                        
                                        string stat_t = "";
                                        string disc_t = "";
                                        string value_t = temp_s.Substring(2);
                                        int disc_index = temp_s[0] - 'A';
                                        if (temp_s[1] == 'H')
                                        {
                                            stat_t = "Over_Range";
                                        }
                                        else if (temp_s[1] == 'L')
                                        {
                                            stat_t = "Under_Range";
                                        }
                                        else
                                        {
                                            stat_t = "Normal";
                                        }

                                        disc_t = logger_par.sensor_dis[disc_index];
                                        // With the filter on, records are kept when their day lies
                                        // between the two picker days, both inclusive.
                                        if (filter)
                                        {
                                            DateTime start_date = DateTime.ParseExact(s_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture); // min
                                            DateTime d1 = DateTime.ParseExact(sdate, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);        // data value

                                            DateTime end_date = DateTime.ParseExact(e_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);   //max
                                            if (start_date <= d1 && end_date >= d1)
                                            {
                                                table1.Rows.Add(disc_t, value_t, stat_t, DateTime.ParseExact(sdate + " " + stime, "yy'/'MM'/'dd HH:mm:ss", CultureInfo.InvariantCulture), sdate, stime);
                                            }
                                        }
                                        else
                                        {
                                            table1.Rows.Add(disc_t, value_t, stat_t, record_date, sdate, stime);
                                        }
                                        
                                    }

                                }
                            }

                            catch (Exception)
                            {
                            }
                        }

                        try
                        {
                            // Clearing the filter before sorting makes the view show every row,
                            // ordered by Date.
                            table1.DefaultView.RowFilter = "";
                            table1.DefaultView.Sort = "Date ASC";
                            for (int i = 0; i < table1.DefaultView.Count; i++)
                            {
                                logged_values.Add(new Fill_Logg_Grid() { Probe = table1.DefaultView[i][0].ToString(), Value = table1.DefaultView[i][1].ToString(), Status = table1.DefaultView[i][2].ToString(), Date = table1.DefaultView[i][4].ToString(), Time = table1.DefaultView[i][5].ToString() });
                             
                            }

                        }
                        catch { }
                    }
                    
                }
      
                // read_mem_type 0 shows the rows after a single pass and skips the day loop.
                if (read_mem_type == 0)
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        logged_table.ItemsSource = logged_values;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = false;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }
            }

            while (current_day <= last_day);
            // After the last day the collected rows of all passes are bound at once.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                logged_table.ItemsSource = logged_values;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = false;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Hidden;
            }));
        }


        /// <summary>
        /// Same text-protocol download and parsing as usb_Data_Read; Recover_data starts it with
        /// read_mem_type 0, so it runs one pass. Without a date filter each row's Date column holds
        /// midnight of the record's day, because record_date is not parsed again with the time, so
        /// the Date sort orders such rows by day only.
        /// </summary>
        void usb_Data_Recover()
        {
            error = false;
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                logged_table.ItemsSource = null;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = true;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Visible;
            }));

            strb.Clear();
            logged_values.Clear();
            DateTime last_day;
            last_day = default(DateTime);
            DateTime current_day;
            current_day = default(DateTime);
            try
            {
                last_day = DateTime.ParseExact(e_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);
                current_day = DateTime.ParseExact(s_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {

                if (read_mem_type == 1)
                {
                    System.Windows.MessageBox.Show("Selected Date Not Valid", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = true;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }

            }
            // current_day advances before each pass, as in usb_Data_Read, so the pass count equals
            // the number of days in the range.
            do
            {
                if (read_mem_type == 1)
                {
                    current_day = current_day.AddDays(1);

                    strb.Clear();
                }
                error = false;
                if (error)
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = false;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }
                readData = "";
                int y = 0;
                Thread.Sleep(100);
                error = false;
                if (error)
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = false;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }
                strb.Append(readData);
                // Waits until the end marker has arrived or 15 consecutive idle checks, 200 ms
                // apart, have passed.
                while (!strb.ToString().Contains("aepack") & y < 15)
                {
                    Thread.Sleep(200);

                    if (readData.Contains("aeperror") | error)
                    {

                        break;
                    }
                    if (data_in_serial > 0) y = 0;
                    if (readData.Length > 0)
                    {
                        strb.Append(readData);
                        readData = "";
                        y = 0;
                    }
                    y++;
                }


                readData = strb.ToString();

                DataTable table1 = new DataTable();


                table1.Columns.Add("Probe", typeof(string));
                table1.Columns.Add("Value", typeof(string));
                table1.Columns.Add("Status", typeof(string));
                table1.Columns.Add("Date", typeof(DateTime));
                table1.Columns.Add("sdate", typeof(string));
                table1.Columns.Add("stime", typeof(string));

                if (readData.Contains("aepack") & !readData.Contains("aeperror"))
                {


                    // The records lie between the first "&&&" and the end marker.
                    int start_index = readData.IndexOf("&&&", 0, readData.Length, StringComparison.CurrentCulture);
                    start_index = start_index + 3;
                    int end_index = readData.IndexOf("aepack", start_index, readData.Length - start_index, StringComparison.CurrentCulture);

                    if (readData.Contains(";"))
                    {

                        string[] split1 = readData.Substring(start_index, end_index - start_index).Split(";".ToCharArray());
                        for (int i = 0; i < split1.Length - 1; i++)
                        {
                            try
                            {
                                string[] split2 = split1[i].Split("*".ToCharArray());

                                int nol = split2.Length - 1;

                                // Characters 0-5 of the last field give the yy/MM/dd date and
                                // characters 6-11 the HH:mm:ss time.
                                string sdate = split2[nol].Substring(0, 2) + "/" + split2[nol].Substring(2, 2) + "/" + split2[nol].Substring(4, 2);
                                string stime = split2[nol].Substring(6, 2) + ":" + split2[nol].Substring(8, 2) + ":" + split2[nol].Substring(10, 2);
                                DateTime record_date;
                                record_date = default(DateTime);
                                record_date = System.DateTime.ParseExact(sdate + " 00:00:00", "yy'/'MM'/'dd HH:mm:ss", CultureInfo.InvariantCulture);
                                // 24:00:00 is turned into 00:00:00 of the following day before any
                                // parsing of the full timestamp.
                                if (stime == "24:00:00")
                                {
                                    record_date = record_date.AddDays(1);
                                    sdate = record_date.ToString("yy'/'MM'/'dd");
                                    stime = "00:00:00";
                                }
                                  table1.DefaultView.RowFilter = "Date =#" + System.DateTime.ParseExact(sdate + " " + stime, "yy'/'MM'/'dd HH:mm:ss", CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "#";
                                if (table1.DefaultView.Count == 0)
                                {
                                    for (int k = 0; k < split2.Length - 1; k++)
                                    {

                                        string temp_s = split2[k];
                                        if (temp_s[0] == 0)
                                        {
                                            temp_s = temp_s.TrimStart('\0');

                                        }

                                        string stat_t = "";
                                        string disc_t = "";
                                        string value_t = temp_s.Substring(2);
                                        // The probe letter's offset from 'A' indexes
                                        // logger_par.sensor_dis; a letter beyond the array throws
                                        // and the record is skipped by the catch below.
                                        int disc_index = temp_s[0] - 'A';
                                        if (temp_s[1] == 'H')
                                        {
                                            stat_t = "Over_Range";
                                        }
                                        else if (temp_s[1] == 'L')
                                        {
                                            stat_t = "Under_Range";
                                        }
                                        else
                                        {
                                            stat_t = "Normal";
                                        }

                                        disc_t = logger_par.sensor_dis[disc_index];
                                        // The date filter compares whole days, inclusive at both
                                        // ends.
                                        if (filter)
                                        {
                                            DateTime start_date = DateTime.ParseExact(s_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture); // min
                                            DateTime d1 = DateTime.ParseExact(sdate, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);        // data value

                                            DateTime end_date = DateTime.ParseExact(e_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);   //max
                                            if (start_date <= d1 && end_date >= d1)
                                            {
                                                table1.Rows.Add(disc_t, value_t, stat_t, DateTime.ParseExact(sdate + " " + stime, "yy'/'MM'/'dd HH:mm:ss", CultureInfo.InvariantCulture), sdate, stime);

                                            }
                                        }
                                        else
                                        {
                                            table1.Rows.Add(disc_t, value_t, stat_t, record_date, sdate, stime);
                                        }

                                    }

                                }
                            }

                            catch (Exception) { }
                        }

                        try
                        {
                            table1.DefaultView.RowFilter = "";
                            // Sorting the view by Date orders the rows before they are copied into
                            // logged_values.
                            table1.DefaultView.Sort = "Date ASC";
                            for (int i = 0; i < table1.Rows.Count; i++)
                            {
                                logged_values.Add(new Fill_Logg_Grid() { Probe = table1.DefaultView[i][0].ToString(), Value = table1.DefaultView[i][1].ToString(), Status = table1.DefaultView[i][2].ToString(), Date = table1.DefaultView[i][4].ToString(), Time = table1.DefaultView[i][5].ToString() });
                             }

                        }
                        catch { }
                    }
                }

                if (read_mem_type == 0)
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        logged_table.ItemsSource = logged_values;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = false;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }
            }

            while (current_day <= last_day);
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                logged_table.ItemsSource = logged_values;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = false;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Hidden;
            }));
        }


        /// <summary>
        /// Dispatches by memory type. Index 2 fetches cloud records and needs the date filter
        /// checked plus stored credentials (user at least 5, password at least 4 and serial at
        /// least 2 characters), otherwise showing the Login_Credentials window; other indexes
        /// download the device log over USB with DownloadDeviceLogAsync. Refused while USB
        /// real-time reading runs.
        /// </summary>
        private async void download_data(object sender, RoutedEventArgs e)
        {
            if (real_value_read)
            {
                System.Windows.MessageBox.Show("Please Stop Real Value Reading First", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (cb_mem_type.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show("Please Select Memory To Download", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }


            if (cb_mem_type.SelectedIndex == 2 )
            {

                if(d_filter.IsChecked!= true)
                {
                    System.Windows.MessageBox.Show("Filter By Date Must Be Checked", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }
                bool temp_c = true;
                if (torbedex.gl_var.cloud_user.Length < 5)
                {
                    temp_c = false;
                }
                if (torbedex.gl_var.cloud_password.Length < 4)
                {
                    temp_c = false;
                }
                if (torbedex.gl_var.device_serial.Length < 2)
                {
                    temp_c = false;
                }
                if (temp_c == false)
                {
                    Login_Credentials temp = new Login_Credentials();
                    temp.Show();
                    return;

                }

                // The HTTP request is awaited on the UI thread; row conversion then runs on a
                // background thread, which posts its grid updates back through Dispatcher.Invoke.
                groups = await cloud_Data_Read();
                    
                if (groups != null)
                {
                    newThread = new Thread(fill_cloud_data);
                    newThread.IsBackground = true;
                    newThread.Start();
                }
                return;
            }


            // The USB path needs an open port and a protocol client; DownloadDeviceLogAsync checks
            // the same again and also needs loaded settings.
            if (device_con == 0 || protocolClient == null ||
                    ser_port == null || !ser_port.IsOpen)
            {
                System.Windows.MessageBox.Show("Please Connect To Device", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }


                try
                {
                    await DownloadDeviceLogAsync();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        ex.Message,
                        "Data Download Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Hand);
                }
                finally
                {
                    // The wait bar is hidden on both success and error.
                    wait_download.IsIndeterminate = false;
                    wait_download.Visibility = Visibility.Hidden;
                }

            
        }


        /// <summary>
        /// Selecting connection type 1 checks the date filter; switching back leaves it checked.
        /// </summary>
        private void cb_con_type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cb_con_type.SelectedIndex == 1)
            {
                d_filter.IsChecked = true;
            }
        }

        private void btn_real_value_DragLeave(object sender, System.Windows.DragEventArgs e)
        {

        }

        /// <summary>
        /// Captures both picker dates as yy/MM/dd when checked; later picker changes are not seen
        /// until the box is checked again. SelectedDate.Value throws when a picker has no date.
        /// </summary>
        private void d_filter_Checked(object sender, RoutedEventArgs e)
        {
            if (d_filter.IsChecked == true)
            {
                filter = true;
                s_date = dpk_start.SelectedDate.Value.Date.ToString("yy/MM/dd");
                e_date = dpk_end.SelectedDate.Value.Date.ToString("yy/MM/dd");
            }
            else
            {
                filter = false;
            }
        }

        /// <summary>
        /// Opens chart windows from logged_values: one Window1 per probe, or one window with all
        /// probes when mixed. Probe names come from logger_par.sensor_dis or, when that is null,
        /// from the distinct Probe values in sorted order. Rows whose date, time or value fail to
        /// parse are skipped, and any other exception ends the method without a message.
        /// </summary>
        void show_charts(bool mixed)
        {
            try
            {
                // Names taken from the rows are kept for this chart only, so a later download
                // with other probe names is charted by its own names.
                string[] probe_names = logger_par.sensor_dis;
                if (probe_names == null)
                {
                    var probe_groups = logged_values
                        .GroupBy(m => m.Probe)
                        .OrderBy(m => m.Key)
                        .ToList();
                    int probe_count = probe_groups.Count;
                    // One extra slot because the loop below stops at Length - 1, the convention of
                    // sensor_dis; three probes give an array of four and indexes 0 to 2.
                    probe_names = new string[probe_count + 1];
                    for (int k = 0; k < probe_count; k++)
                    {
                        probe_names[k] = probe_groups[k].Key.ToString();
                    }
                }

                List<Measurement> chart_points = new List<Measurement>();
                for (int i = 0; i < probe_names.Length - 1; i++)
                {
                    if (!mixed)
                    {
                        chart_points = new List<Measurement>();
                    }

                    // Rows are matched by exact probe text, so a name must be identical to its
                    // entry in probe_names.
                    List<Fill_Logg_Grid> probe_rows = logged_values.FindAll(el => el.Probe == probe_names[i]);
                    foreach (Fill_Logg_Grid row in probe_rows)
                    {
                        try
                        {
                            // Series id is the probe's position in probe_names, and the date and
                            // time are parsed from the yy/MM/dd and HH:mm:ss strings of the row.
                            chart_points.Add(new Measurement
                            {
                                id = i,
                                Sensor_ID = row.Probe,
                                DateTime = DateTime.ParseExact(row.Date + " " + row.Time, "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture),
                                Value = Convert.ToDouble(row.Value)
                            });
                        }
                        catch { }
                    }

                    // In separate mode each probe gets its own window as soon as its points are
                    // collected.
                    if (!mixed)
                    {
                        Window1 chart_window = new Window1(chart_points);
                        chart_window.Show();
                    }
                }

                if (mixed)
                {
                    Window1 chart_window = new Window1(chart_points);
                    chart_window.Show();
                }
            }
            catch (Exception)
            {
            }
        }

        private void show_chart(object sender, RoutedEventArgs e)
        {
            show_charts(false);
        }

        /// <summary>
        /// Text-protocol real-time loop that runs while real_value_read is set. Each pass waits for
        /// a line ending (up to 50 idle checks 200 ms apart, about 10 s), parses the samples
        /// between "&amp;&amp;&amp;" and the first CRLF with the same letter, status and value
        /// decoding as the download loops, and shows them on the UI thread. One batch is added to
        /// the live chart per allow_record_4_live window.
        /// </summary>
        void usb_real_Data_Read()
        {
            error = false;
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                real_value_table.ItemsSource = null;
            }));
            strb.Clear();

            while (real_value_read)
            {
                readData = "";
                strb.Clear();
                int y = 0;
                Thread.Sleep(100);
                strb.Append(readData);
                // & evaluates both operands; new text resets y, so only 50 idle checks in a row
                // end the wait.
                while (!strb.ToString().Contains("\r\n") & y < 50)
                {
                    Thread.Sleep(200);

                    if (readData.Contains("aeperror") | error)
                    {
                        break;
                    }
                    if (readData.Length > 0)
                    {
                        strb.Append(readData);
                        readData = "";
                        y = 0;
                    }
                    y++;
                }

                readData = strb.ToString();
                // Cleared each pass, so the grid shows only the latest frame. The same list
                // instance stays bound, which is why Items.Refresh is called after binding.
                usb_real_values.Clear();

                if (readData.Contains("\r\n") & !readData.Contains("aeperror"))
                {
                    int start_index = readData.IndexOf("&&&", 0, readData.Length, StringComparison.CurrentCulture);
                    start_index = start_index + 3;
                    int end_index = readData.IndexOf("\r\n", start_index, readData.Length - start_index, StringComparison.CurrentCulture);

                    string[] split1 = readData.Substring(start_index, end_index - start_index).Split(";".ToCharArray());
                    for (int i = 0; i < split1.Length - 1; i++)
                    {
                        try
                        {
                            string[] split2 = split1[i].Split("*".ToCharArray());
                            int nol = split2.Length - 1;

                            string sdate = split2[nol].Substring(0, 2) + "/" + split2[nol].Substring(2, 2) + "/" + split2[nol].Substring(4, 2);
                            string stime = split2[nol].Substring(6, 2) + ":" + split2[nol].Substring(8, 2) + ":" + split2[nol].Substring(10, 2);

                            for (int k = 0; k < split2.Length - 1; k++)
                            {
                                string temp_s = split2[k];
                                string stat_t = "";
                                string disc_t = "";
                                string value_t = temp_s.Substring(2);
                                int disc_index = temp_s[0] - 'A';
                                if (temp_s[1] == 'H')
                                {
                                    stat_t = "Over_Range";
                                }
                                else if (temp_s[1] == 'L')
                                {
                                    stat_t = "Under_Range";
                                }
                                else
                                {
                                    stat_t = "Normal";
                                }

                                disc_t = logger_par.sensor_dis[disc_index];
                                usb_real_values.Add(new Fill_Logg_Grid() { Probe = disc_t, Value = value_t, Status = stat_t, Date = sdate, Time = stime });

                                if (allow_record_4_live)
                                {
                                    // The series id is the sample's position in the record (k),
                                    // not its probe letter.
                                    live_chart_data.Add(new Measurement { id = k, Sensor_ID = disc_t, DateTime = DateTime.ParseExact(sdate + " " + stime, "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture), Value = Convert.ToDouble(value_t) });
                                }
                            }

                            // Cleared after the first record of the frame, so one timer interval
                            // records one record.
                            if (allow_record_4_live)
                            {
                                allow_record_4_live = false;
                            }
                        }
                        catch (Exception) { }
                    }

                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        real_value_table.ItemsSource = usb_real_values;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        // Refresh makes the grid re-read the list, since binding the same instance
                        // again does not.
                        real_value_table.Items.Refresh();
                    }));
                }
            }
        }

      
        /// <summary>
        /// Single-connection listener for text frames: it binds ip_adr:port, polls Pending every
        /// 500 ms until a client waits or start_data is cleared, then reads from that one client.
        /// Each time the collected text holds both '$' and '%', the part between them is parsed:
        /// samples are "name*flag*value" fields separated by ';', and the second-to-last field
        /// holds the 12-digit timestamp.
        /// </summary>
        void wifi_Data_Read()
        {

            try
            {
                error = false;
                int my_flag = 0;
                // IPAddress.Parse needs a literal address and Convert.ToInt32 a numeric port;
                // either failure lands in the outer catch and is shown.
                TcpListener my_listener = new TcpListener(new IPEndPoint(IPAddress.Parse(ip_adr), Convert.ToInt32(port)));

                try
                {

                    my_listener.Start();
                    int count = 0;
                    bool pending = false;
                    // Polling Pending rather than blocking in Accept lets the loop notice
                    // start_data turning false every 500 ms.
                    do
                    {
                        if (start_data == false)
                        {
                            break;
                        }
                        if (my_listener.Pending())
                        {
                            pending = true;
                            break;
                        }
                        Thread.Sleep(500);
                        count++;
                    } while (start_data == true);
                    if (!pending)
                    {
                        my_listener.Stop();
                    }
                    TcpClient my_client = my_listener.AcceptTcpClient();
                    NetworkStream mystream = my_client.GetStream();
                    readData = null;
                    StringBuilder strb = new StringBuilder();
                    Byte[] bytes = new Byte[4000000];
                    int i;
                    count = 0;
                    while ((i = mystream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        if (start_data == false)
                        {
                            my_listener.Stop();
                            my_client.Close();
                            break;
                        }
                        strb.Append(Encoding.ASCII.GetString(bytes, 0, i));
                        // Once both delimiters are in the collected text, everything gathered so
                        // far is parsed and the buffer is emptied.
                        if ((strb.ToString().Contains("$") & strb.ToString().Contains("%")))
                        {
                            readData = strb.ToString();
                            strb.Clear();
                            int start_index = readData.IndexOf("$", 0, readData.Length, StringComparison.CurrentCulture);
                            // +2 skips the '$' and the character after it.
                            start_index = start_index + 2;

                            int end_index = -1;
                            if (start_index >= 0)
                            {
                                end_index = readData.IndexOf("%", start_index, readData.Length - start_index, StringComparison.CurrentCulture);
                            }
                            // The grid's items are cleared only before the first parsed frame of
                            // the connection.
                            if (my_flag == 0)
                            {
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                                delegate ()
                                {
                                    real_value_table.Items.Clear() ;
                                }));
                            }

                            if (end_index > start_index)
                            {
                                string[] split1 = readData.Substring(start_index, end_index - start_index).Split(";".ToCharArray());
                                // The timestamp sits in the second-to-last field, since the last
                                // piece follows the trailing ';'.
                                int nol = split1.Length - 2;

                                string sdate = split1[nol].Substring(0, 2) + "/" + split1[nol].Substring(2, 2) + "/" + split1[nol].Substring(4, 2);
                                string stime = split1[nol].Substring(6, 2) + ":" + split1[nol].Substring(8, 2) + ":" + split1[nol].Substring(10, 2);


                                for (int k = 0; k < split1.Length - 1; k++)
                                {
                                    try
                                    {
                                        string[] split2 = split1[k].Split("*".ToCharArray());

                                        string stat_t = "";
                                        string disc_t = split2[0];
                                        string value_t = split2[2];
                                        // The flag letter becomes the status text: H over range, L
                                        // under range, anything else normal.
                                        if (split2[1] == "H")
                                        {
                                            split2[1] = "Over_Range";
                                        }
                                        else if (split2[1] == "L")
                                        {
                                            split2[1] = "Under_Range";
                                        }
                                        else
                                        {
                                            split2[1] = "Normal";
                                        }
                                        stat_t = split2[1];

                                        usb_real_values.Add(new Fill_Logg_Grid() { Probe = disc_t, Value = value_t, Status = stat_t, Date = sdate, Time = stime });

                                        if (allow_record_4_live)
                                        {
                                            live_chart_data.Add(new Measurement { id = k, Sensor_ID = disc_t, DateTime = DateTime.ParseExact(sdate + " " + stime, "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture), Value = Convert.ToDouble(value_t) });
                                        }

                                    }

                                    catch (Exception ex) { System.Windows.MessageBox.Show(ex.ToString()); }
                                }
                                my_flag = 1;
                            }

                        }

                    }
                }
                catch (Exception ex) { System.Windows.MessageBox.Show(ex.ToString()); }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show( ex.Message); }
        }
        /// <summary>
        /// TCP client mode. While start_data is set it connects to ip_adr:port, reads with a 1 s
        /// timeout, decodes UTF-8 incrementally and hands each complete JSON object to
        /// ProcessTcpClientJson. A connection error or a remote close ends that connection, and
        /// while still running a new connection is tried after 500 ms.
        /// </summary>
        void wifi_Data_Read_client()
        {
            while (start_data)
            {
                try
                {

                    using (TcpClient cl = new TcpClient())
                    {
                        cl.Connect(ip_adr, System.Convert.ToInt32(port));

                        using (NetworkStream ns = cl.GetStream())
                        {
                            // The timeout lets the loop see start_data turn false even when the
                            // device sends nothing.
                            ns.ReadTimeout = 1000;

                            byte[] buffer = new byte[8192];

                            // Stable per-connection incremental UTF-8 decoder.
                            Decoder utf8Decoder = Encoding.UTF8.GetDecoder();

                            // A buffer per connection, so a partial message from a dropped
                            // connection is not joined to the next one.
                            StringBuilder strb = new StringBuilder();

                            while (start_data)
                            {
                                int bytesRead;

                                try
                                {
                                    // Only a timeout is retried in place; any other read error
                                    // leaves through the outer catch and the connection is
                                    // rebuilt.
                                    bytesRead = ns.Read(buffer, 0, buffer.Length);
                                }
                                catch (System.IO.IOException ex)
                                    when (ex.InnerException is SocketException socketEx &&
                                          socketEx.SocketErrorCode == SocketError.TimedOut)
                                {
                                    // No data received within ReadTimeout.
                                    // Keep the connection open and try again.
                                    continue;
                                }

                                if (bytesRead == 0)
                                {
                                    // Remote side closed the connection.
                                    break;
                                }

                                // Worst-case number of chars that can be produced
                                // from this byte chunk.
                                char[] chars =
                                    new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];

                                // flush false keeps a multi-byte character split across reads
                                // inside the decoder until its remaining bytes arrive, so the two
                                // bytes of 'é' arriving in separate reads still decode as one
                                // character.
                                int charCount = utf8Decoder.GetChars(
                                    buffer,
                                    0,
                                    bytesRead,
                                    chars,
                                    0,
                                    false);

                                strb.Append(chars, 0, charCount);

                                // Every complete object in the buffer is taken; a partial object
                                // stays for the next read.
                                while (AsynchronousSocketListener.TryTakeJsonObject(strb, out string json))
                                {
                                    // A message that fails to parse or display is dropped without
                                    // closing the connection.
                                    try
                                    {
                                        ProcessTcpClientJson(json);
                                    }
                                    catch (Newtonsoft.Json.JsonException)
                                    {
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                // More than 1,048,576 buffered characters without a complete
                                // object throws, which drops this connection and its buffer; the
                                // outer loop then reconnects.
                                if (strb.Length > 1048576)
                                {
                                    throw new InvalidDataException("TCP JSON message exceeds 1 MiB.");
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // The 500 ms pause keeps a refused connection from being retried in a tight loop.
                if (start_data)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Parses one JSON object on the reader thread. hello, non-realtime types and realtime
        /// messages without a parameters array are ignored. A non-null timestamp is read as seconds
        /// and decoded as local wall time; a value that is out of range or fails with
        /// FormatException keeps the receive time. Display is queued to the UI thread and skipped
        /// if reading has stopped meanwhile.
        /// </summary>
        void ProcessTcpClientJson(string json)
        {
            JObject message = JObject.Parse(json);
            string type = (string)message["type"];
            if (string.Equals(type, "hello", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!string.Equals(type, "realtime", StringComparison.OrdinalIgnoreCase)) return;
            if (!(message["parameters"] is JArray)) return;
            DateTime packetTimestamp = DateTime.Now;
            if (message["timestamp"] != null &&
                message["timestamp"].Type != JTokenType.Null)
            {
                try
                {
                    packetTimestamp = DecodeTcpLocalWallTime(
                        message["timestamp"].Value<long>());
                }
                catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is FormatException) { }
            }
            // BeginInvoke queues the display without blocking the reader thread, and start_data is
            // tested again when it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (start_data)
                {
                    DisplayTcpRealtime(message, packetTimestamp, "", false);
                }
            }));
        }

        /// <summary>
        /// Adds one batch of USB real-time samples to live_chart_data when a live chart is open and
        /// the timer has set allow_record_4_live, then clears the flag. Invalid samples and
        /// non-finite values are skipped, and all samples get the PC time at arrival. The name is
        /// looked up by parameter number in currentDeviceSettings; logger_par.sensor_dis is used
        /// only when no current settings exist, and the number itself is the last fallback.
        /// </summary>
        void RealtimeController_SampleReceived(torbedex.Protocol.RealtimeValuesPacket packet)
        {
            if (!live_chart_enable || !allow_record_4_live ||
                packet == null || packet.Parameters == null)
            {
                return;
            }

            DateTime sampleTime = DateTime.Now;

            foreach (torbedex.Protocol.RealtimeParameterSample sample in packet.Parameters)
            {
                if (!sample.Valid)
                {
                    continue;
                }

                // Series index is Number - 1, so parameter 1 is series 0, as in
                // DisplayTcpRealtime's client mode.
                int index = sample.Number - 1;

                string name =
                    sample.Number.ToString(CultureInfo.InvariantCulture);

                if (currentDeviceSettings != null &&
                    currentDeviceSettings.Parameters != null)
                {
                    torbedex.Settings.DeviceParameterSettings parameterSettings =
                        currentDeviceSettings.Parameters.FirstOrDefault(
                            p => p != null && p.Number == sample.Number);

                    if (parameterSettings != null &&
                        !string.IsNullOrWhiteSpace(parameterSettings.Name))
                    {
                        name = parameterSettings.Name;
                    }
                }
                else if (logger_par.sensor_dis != null &&
                         index >= 0 &&
                         index < logger_par.sensor_dis.Length &&
                         !string.IsNullOrWhiteSpace(logger_par.sensor_dis[index]))
                {
                    name = logger_par.sensor_dis[index];
                }

                double chartValue = sample.ParameterValue;

                if (double.IsNaN(chartValue) || double.IsInfinity(chartValue))
                {
                    continue;
                }

                live_chart_data.Add(
                    new Measurement
                    {
                        id = index,
                        Sensor_ID = name,
                        DateTime = sampleTime,
                        Value = chartValue
                    });
            }

            // Cleared after the whole packet, so one interval records one packet.
            allow_record_4_live = false;
        }

        /// <summary>
        /// Stops the controller with StopAsync when it runs, otherwise with StopLocalAsync, and
        /// falls back to StopLocalAsync if StopAsync fails. After either path completes, the
        /// real-time and live chart flags are cleared, the live timer stopped and the button reset.
        /// </summary>
        async System.Threading.Tasks.Task StopUsbRealtimeForDisconnectAsync()
        {
            if (realtimeController == null)
            {
                return;
            }

            try
            {
                if (realtimeController.IsRunning)
                {
                    await realtimeController.StopAsync();
                }
                else
                {
                    await realtimeController.StopLocalAsync();
                }
            }
            catch
            {
                await realtimeController.StopLocalAsync();
            }

            real_value_read = false;
            live_timer.Stop();
            allow_record_4_live = false;
            live_chart_enable = false;
            btn_real_value.Content = "Start";
        }

        /// <summary>
        /// Toggles real-time reading. USB uses the realtime controller. Wi-Fi starts the listener
        /// (server) or the reconnecting client thread, or stops either by clearing the flags the
        /// threads poll and closing the listener.
        /// </summary>
        private async void view_real(object sender, RoutedEventArgs e)
        {
            if (cb_con_type.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show("Please Select Connection Type", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }
            if (cb_con_type.SelectedIndex == 0)
            {
                // USB reading needs an open port and loaded settings, because the controller is
                // configured from currentDeviceSettings.
                if (device_con == 0 || ser_port == null || !ser_port.IsOpen)
                {
                    System.Windows.MessageBox.Show("Please Connect To Device", "Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }

                if (currentDeviceSettings == null)
                {
                    System.Windows.MessageBox.Show("Device settings are not loaded.", "Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }

                // The button stays disabled while the start or stop request is pending, so a
                // second click cannot overlap it.
                btn_real_value.IsEnabled = false;

                try
                {
                    if (!realtimeController.IsRunning)
                    {
                        // A TCP session may have bound the grid to its own rows.
                        SetRealtimeGridMode(false);
                        // SetRealtimeGridMode(false) only hides columns, so the controller's Rows
                        // must be bound again here.
                        real_value_table.ItemsSource = realtimeController.Rows;
                        // Configured before StartAsync so the reader uses the current parameter
                        // list.
                        realtimeController.Configure(currentDeviceSettings);
                        await realtimeController.StartAsync();

                        // The flag is set only after StartAsync returns, so a failed start leaves
                        // it false.
                        real_value_read = true;
                        btn_real_value.Content = "Stop";
                    }
                    else
                    {
                        await realtimeController.StopAsync();

                        real_value_read = false;
                        btn_real_value.Content = "Start";
                    }
                }
                catch (Exception ex)
                {
                    // On a failed start or stop the state falls back to not reading, and the error
                    // is shown.
                    real_value_read = false;
                    btn_real_value.Content = "Start";

                    System.Windows.MessageBox.Show(
                        ex.Message,
                        "Real-Time Reading",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Hand);
                }
                finally
                {
                    btn_real_value.IsEnabled = true;
                }

                return;
            }




            // Stop clears flags and closes the listener, which wakes its waiting thread. The threads
            // notice the flags on their next check, and queued UI updates test start_data before
            // showing anything.
            if (start_data)
            {
                start_data = false;
                btn_real_value.Content = "Start";
                // Clearing server_started makes the listener callbacks stop; closing the listener
                // socket completes the pending BeginAccept, whose callback releases
                // StartListening.
                server_started = false;
                AsynchronousSocketListener.stoplistening();
            }
            else
            {
                // A TCP mode must be chosen before a Wi-Fi session can start.
                if (cb_tcp_mode.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Please Select TCP SERVER/CLIENT", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;

                }
                // Only the length is checked here; StartListening parses the address and shows an
                // invalid one in a message box.
                if (pc_ip.Text.Length < 6)
                {
                    System.Windows.MessageBox.Show("Please Enter Valid IP Address", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;

                }

                if (tb_port.Text.Length < 2)
                {
                    System.Windows.MessageBox.Show("Please Enter TCP PORT", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;

                }
                if (cb_tcp_mode.SelectedIndex == 0)
                {
                    // Server mode shows the device columns and starts with an empty grid.
                    SetRealtimeGridMode(true);
                    form1ref = this;
                    port = tb_port.Text;
                    ip_adr = pc_ip.Text;

                    btn_real_value.Content = "Stop";
                    tcp_thread = new Thread(start_server);
                    tcp_thread.IsBackground = true;
                    // start_data is set before the thread starts, so the thread's first check
                    // already sees it true.
                    start_data = true;
                    tcp_thread.Start();
                }
                else
                {
                    if (cb_tcp_mode.SelectedIndex == 1)
                    {
                        // Client mode shows a single device, so the serial and IP columns are
                        // hidden.
                        SetRealtimeGridMode(false);
                        form1ref = this;
                        port = tb_port.Text;
                        ip_adr = pc_ip.Text;

                        btn_real_value.Content = "Stop";
                        tcp_thread = new Thread(wifi_Data_Read_client);
                        tcp_thread.IsBackground = true;
                        start_data = true;
                        tcp_thread.Start();
                    }
                }
            }
        }
        /// <summary>
        /// Stops USB real-time reading and closes the port while the window closes, ignoring
        /// failures of either step.
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                await StopUsbRealtimeForDisconnectAsync();
            }
            catch
            {
            }

            try
            {
                if (ser_port != null && ser_port.IsOpen)
                {
                    device(state.close, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks for confirmation, then erases the memory chosen in cb_mem_type. Index 0 sends
        /// ClearLog and waits up to 60 s for a Success result. Other indexes run the older per-day
        /// loop over the picker range, which stops with "No Response" at the first day whose reply
        /// text lacks the expected marker.
        /// </summary>
        private async void Delete_data(object sender, RoutedEventArgs e)
        {
            if (real_value_read)
            {
                System.Windows.MessageBox.Show(
                    "Please Stop RealTime Reading First",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            System.Windows.MessageBoxResult result =
                System.Windows.MessageBox.Show(
                    "Data on Selected Memory Will Be Delete.\rDo you want to continue?",
                    "Memory Erasing",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Exclamation);

            if (result != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            if (device_con == 0)
            {
                System.Windows.MessageBox.Show(
                    "Please Connncet  To device",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (cb_mem_type.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show(
                    "Please Select Memory To download ",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (cb_mem_type.SelectedIndex == 0)
            {
                    try
                    {
                        // A full erase can take longer than the normal command
                        // timeout, so wait explicitly for the final response.
                        wait_download.Value = 0;
                        wait_download.IsIndeterminate = true;
                        wait_download.Visibility = Visibility.Visible;
                        // The wait cursor and bar stay up for the whole erase and are reset in
                        // finally.
                        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                        torbedex.Protocol.ProtocolResponse response =
                            await protocolClient.SendRequestAsync(
                                torbedex.Protocol.ProtocolCommand.ClearLog,
                                null,
                                timeoutMs: 60000);

                        // A null reply or any result other than Success counts as a failed erase.
                        if (response == null ||
                            response.Result !=
                                torbedex.Protocol.ProtocolResult.Success)
                        {
                            throw new Exception(
                                "Device failed to erase measurement data.");
                        }

                        System.Windows.MessageBox.Show(
                            "Internal memory erased successfully.",
                            "Memory Delete",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Asterisk);
                    }
                    catch (TimeoutException)
                    {
                        System.Windows.MessageBox.Show(
                            "Memory erase timed out. Please check the device.",
                            "Timeout",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Exclamation);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(
                            ex.Message,
                            "Memory Delete Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Hand);
                    }
                    finally
                    {
                        wait_download.IsIndeterminate = false;
                        wait_download.Visibility = Visibility.Hidden;
                        Mouse.OverrideCursor = null;
                    }

                    return;
                }


            DateTime last_day;
            last_day = default(DateTime);
            DateTime current_day;
            current_day = default(DateTime);

            // SelectedDate.Value throws when a picker has no date selected.
            s_date = dpk_start.SelectedDate.Value.Date.ToString("yy/MM/dd");
            e_date = dpk_end.SelectedDate.Value.Date.ToString("yy/MM/dd");

            try
            {
                last_day = DateTime.ParseExact(e_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);
                current_day = DateTime.ParseExact(s_date, "yy'/'MM'/'dd", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {

                if (read_mem_type == 1)
                {
                    System.Windows.MessageBox.Show("Selected Date Not Valid", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = true;
                    }));
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));

                    return;
                }

            }
            do
            {
                // The day advances before each request, as in the download loops, so the range is
                // covered day by day.
                current_day = current_day.AddDays(1);
                Thread.Sleep(300);
                readData = "";
                if (!readData.Contains("aepack"))
                {
                    System.Windows.MessageBox.Show("No Response Please Try Again ", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.IsIndeterminate = false;
                    }));

                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        wait_download.Visibility = Visibility.Hidden;
                    }));


                    return;
                }
            }
            while (current_day <= last_day);
            System.Windows.MessageBox.Show("SD Memory Erase Done", "Memory  Delete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.IsIndeterminate = false;
            }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_download.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Shows a save dialog defaulting to export.csv and writes logged_values with a comma
        /// separator; any write error is shown in a message box.
        /// </summary>
        private void export_csv(object sender, RoutedEventArgs e)
        {
            var dialog = new  Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "CSV Documents (*.csv)|*.csv";
            dialog.FileName = "export.csv";
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    ToCSV(dialog.FileName, ",");
                    System.Windows.MessageBox.Show("Exporte To CSV Done", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);

                }
                catch(Exception ex)
                { System.Windows.MessageBox.Show(ex.Message); }
            }
        }
        /// <summary>
        /// Writes logged_values as CSV: a header line, then one line per row, with the separator
        /// after every field including the last, and CRLF line ends. Fields are written unquoted,
        /// so values must not contain the separator or line breaks. The text is encoded with code
        /// page 1256 and written without a byte order mark.
        /// </summary>
        private void ToCSV(string filename, string separator)
        {
            DataTable table1 = new DataTable();
            table1.Columns.Add("Probe");
            table1.Columns.Add("Value");
            table1.Columns.Add("Status");
            table1.Columns.Add("Date");
            table1.Columns.Add("Time");
            // The header is added as the first data row so the same loop writes it.
            table1.Rows.Add("Probe", "Value", "Status", "Date", "Time");
            foreach(Fill_Logg_Grid t in logged_values)
            {
                table1.Rows.Add(t.Probe,   t.Value, t.Status, t.Date, t.Time);
            }
            StringBuilder text = new StringBuilder();


            for (int i = 0; i < table1.Rows.Count; i++)
            {


                var line = new StringBuilder();
                for (int j = 0; j < table1.Columns.Count; j++)
                {

                    line.Append(Convert.ToString(table1.Rows[i].ItemArray.GetValue(j)));
                    line.Append(separator);
                }
                text.Append(line);
                text.Append("\r\n");
            }


            var encoding = Encoding.GetEncoding(1256);
            var content = encoding.GetBytes(text.ToString());
            // BinaryWriter writes the already-encoded bytes as they are; its encoding argument
            // affects only string writes.
            using (var fs = new FileStream(filename, FileMode.Create))
            using (var writer = new BinaryWriter(fs, encoding))
            {
                writer.Write(content, 0, content.Length);
                writer.Flush();
                writer.Close();
                fs.Close();
            }
        }

        private void show_mixed_chart(object sender, RoutedEventArgs e)
        {
            show_charts(true);
        }

        /// <summary>
        /// Opens one recording window: whichever real-time path delivers the next batch adds it to
        /// live_chart_data and clears the flag.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            allow_record_4_live = true;
        }  
        
        /// <summary>
        /// Opens the live chart only while USB or Wi-Fi real-time runs and no chart is open yet. It
        /// clears old points, lets the next batch be recorded at once, and then one batch per
        /// interval: with interval 5 and batches every second, points land about every 5 s. Closing
        /// the chart window stops the timer and clears both flags.
        /// </summary>
        private void live_chart(object sender, RoutedEventArgs e)
        {
            bool usb_running = realtimeController != null &&
                               realtimeController.IsRunning;

            bool tcp_running = start_data;

            if (!usb_running && !tcp_running)
            {
                System.Windows.MessageBox.Show(
                    "Please start USB or Wi-Fi real-time reading first.",
                    "Live Chart",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                return;
            }

            if (live_chart_enable)
            {
                return;
            }

            // The interval must be a positive whole number of seconds.
            if (!int.TryParse(tb_live_chart_int.Text, out int chart_interval) ||
                chart_interval <= 0)
            {
                System.Windows.MessageBox.Show(
                    "Please Enter a Valid Time Interval",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);

               return;
            }

            live_chart_data.Clear();
            live_chart_enable = true;

            allow_record_4_live = true;

            live_timer.Stop();
            live_timer.Interval = TimeSpan.FromSeconds(chart_interval);
            // Removing before adding keeps exactly one Tick handler even after the chart has been
            // opened several times.
            live_timer.Tick -= dispatcherTimer_Tick;
            live_timer.Tick += dispatcherTimer_Tick;
            live_timer.Start();

            Live_chart live_chartwindow = new Live_chart(chart_interval);

            live_chartwindow.Closed += (a, b) =>
            {
                live_timer.Stop();
                allow_record_4_live = false;
                live_chart_enable = false;
            };

            live_chartwindow.Show();
        }
        /// <summary>
        /// Refuses typed text containing anything other than digits and dots, so "1.5" passes while
        /// "1,5" and "-2" are refused.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }


        void show_live_charts(bool mixed)
        {
        }

        /// <summary>
        /// After the real-time and connection checks and a confirmation, sends ResetBatteryUsage
        /// and reports success or the error.
        /// </summary>
        private async void reset_bat(object sender, RoutedEventArgs e)
        {
            if (real_value_read)
            {
                System.Windows.MessageBox.Show(
                    "Please Stop Real-Time Reading First",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (device_con == 0 ||
                protocolClient == null ||
                ser_port == null ||
                !ser_port.IsOpen)
            {
                System.Windows.MessageBox.Show(
                    "Please Connect To Device",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            System.Windows.MessageBoxResult confirm =
                System.Windows.MessageBox.Show(
                    "This will reset the battery usage counter.\r\n\r\n" +
                    "Only continue after installing a new battery.\r\n\r\n" +
                    "Do you want to continue?",
                    "New Battery",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Exclamation);

            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                await ResetBatteryUsageAsync();

                System.Windows.MessageBox.Show(
                    "Battery usage has been reset successfully.",
                    "New Battery",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "Battery Reset Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Builds the older Wi-Fi settings text for models whose name contains "WIFI": the Wi-Fi
        /// and connection mode indexes, a keep-alive letter with the device id and send count, the
        /// lengths of SSID and password, the IP fields, the remote host and port and the IP type,
        /// then '#' followed by the SSID and password text. Every model's text ends with "*end". A
        /// failed check shows a message and returns null.
        /// </summary>
        string create_wifi_setting()
        {
            StringBuilder setting_str = new StringBuilder();
            if (logger_par.device_model.Contains("WIFI"))
            {
                setting_str.Append("aepwifi*");
                if (cb_wifi_mode.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Please Select Wifi mode", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return null;
                }
                if (cb_con_mode.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Please Select Connection mode", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return null;
                }
                // & evaluates both operands; Wi-Fi mode 1 with a static IP is refused.
                if (cb_wifi_mode.SelectedIndex== 1 &cb_ip_type.SelectedIndex == 0)
                {

                    System.Windows.MessageBox.Show("Please Use DHCP for 'Stand Alone' WIFI Mode", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return null;
                }
                // Modes 0 and 1 get the full block; mode 2 gets only the mode digit and empty
                // fields.
                if(cb_wifi_mode.SelectedIndex<2)
                {
                    // Connection modes 0, 3, 4 and 5 need the keep-alive box checked.
                    if (ConnectionModeRequiresKeepAlive(cb_con_mode.SelectedIndex))
                    {
                        if (cb_keep_alive.IsChecked == false)
                        {
                            System.Windows.MessageBox.Show(
                                "Please Enable 'Keep Alive Connection' for TCP SERVER ",
                                "Error",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                    }
                    setting_str.Append(cb_wifi_mode.SelectedIndex.ToString() + "*");
                    setting_str.Append(cb_con_mode.SelectedIndex.ToString() + "*");
                    if (tb_wifi_send.Text.Length < 1)
                    {
                        System.Windows.MessageBox.Show(
                            "Please Enter send interval time ",
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Hand);
                        return null;
                    }
                    double temp_send = double.Parse(tb_wifi_send.Text);
                    temp_send = temp_send * (Math.Pow(60, cm_wifi_time_unit.SelectedIndex));
                    // In connection mode 2 the send interval must cover a whole logging period,
                    // logg_cnt × ref_time seconds; with 10 × 60 it must be at least 600 s.
                    if (cb_con_mode.SelectedIndex == 2 && temp_send < Convert.ToUInt32(logger_par.logg_cnt) * Convert.ToUInt32(logger_par.ref_time))
                    {
                        System.Windows.MessageBox.Show("Minimum Value For 'Send Interval Time' Must Be equal to  the 'Data Logging Time' in General Setting ", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        return null;
                    }
                    if (temp_send < Convert.ToUInt32(logger_par.ref_time))
                    {
                        System.Windows.MessageBox.Show(
                            "Minimum Value For 'Send Interval Time' Must Be equal to the 'Device Measuring Time' in General Setting ",
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Hand);
                        return null;
                    }
                    // Converted to records per send: 1200 s over 60 s over 10 gives 2.
                    temp_send = temp_send / Convert.ToUInt32(logger_par.ref_time);
                    temp_send = temp_send / Convert.ToUInt32(logger_par.logg_cnt);
                    logger_par.record_to_send = Convert.ToUInt32(temp_send).ToString();

                    if (tb_wifi_did.Text.Length < 1)
                    {
                        System.Windows.MessageBox.Show("Please Enter Device ID", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        return null;
                    }

                    // A checked keep-alive box writes "D" and an unchecked one "E".
                    if (cb_keep_alive.IsChecked == true)
                    {
                        setting_str.Append("D");
                    }
                    else
                    {
                        setting_str.Append("E");
                    }
                    setting_str.Append(tb_wifi_did.Text);
                    setting_str.Append(";");
                    setting_str.Append(logger_par.record_to_send+"*");

                    // Open encryption (index 0) empties the password before its length is written.
                    if(cb_wifi_encryp.SelectedIndex== 0)
                        wifi_password.Password = "";
                    // Only the lengths go here; the SSID and password text follow after '#', where
                    // their lengths tell them apart.
                    setting_str.Append(wifi_ssid.Text.Length.ToString() + "*");
                    setting_str.Append(wifi_password.Password.Length.ToString() + "*");

                    // DHCP leaves the four IP fields empty.
                    if (cb_ip_type.SelectedIndex == 1)
                    {
                        setting_str.Append("***");
                    }
                    else
                    {

                        if (tb_static_ip.Text.Length < 6)
                        {
                            System.Windows.MessageBox.Show("Please Enter static ip", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        if (tb_subnet.Text.Length < 6)
                        {
                            System.Windows.MessageBox.Show("Please Enter subnet mask", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        if (tb_gateway.Text.Length < 6)
                        {
                            System.Windows.MessageBox.Show("Please Enter Gateway", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }

                        setting_str.Append(tb_static_ip.Text);
                        setting_str.Append("*" + tb_subnet.Text);
                        setting_str.Append("*" + tb_gateway.Text);
                        setting_str.Append("*"+tb_dns.Text);


                    }
                    // | evaluates both sides; connection modes 1 and 4 need a host and port.
                    if(cb_con_mode.SelectedIndex==1 | cb_con_mode.SelectedIndex==4)
                    {
                        if (tb_wifi_ip.Text.Length < 6)
                        {
                            System.Windows.MessageBox.Show("Please Enter IP/URL", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                        if (tb_wifi_port.Text.Length < 2)
                        {
                            System.Windows.MessageBox.Show("Please Enter Connection Port", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                    }
                    if(cb_con_mode.SelectedIndex==0 )
                    {
                        if (tb_wifi_port.Text.Length < 2)
                        {
                            System.Windows.MessageBox.Show("Please Enter Connection Port", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                            return null;
                        }
                    }
                    if (wifi_ssid.Text.Length < 1)
                    {
                        System.Windows.MessageBox.Show("Please fill  Wifi ssid", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        return null;
                    }

                    if (cb_wifi_encryp.SelectedIndex < 0)
                    {
                        System.Windows.MessageBox.Show("Please Select Wifi Encryption mode", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        return null;
                    }
                    // & evaluates both sides; any encryption other than Open needs a password of
                    // at least four characters.
                    if (cb_wifi_encryp.SelectedIndex> 0 & wifi_password.Password.Length < 4)
                    {
                        System.Windows.MessageBox.Show("Please Enter  Wifi password", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        return null;
                    }
                    setting_str.Append("*");
                    if (cb_con_mode.SelectedIndex == 1 | cb_con_mode.SelectedIndex == 4)
                    {

                        setting_str.Append(tb_wifi_ip.Text + "*");
                        setting_str.Append(tb_wifi_port.Text + "*");
                    }
                    else if(cb_con_mode.SelectedIndex==2 )
                    {
                        // Modes 2 and 3 send a fixed server and port 80 instead of the form
                        // fields.
                        setting_str.Append("www.welvilia.com.tr/api/group*");
                        setting_str.Append("80*");
                       
                    }
                    else if (cb_con_mode.SelectedIndex == 3)
                    {
                        setting_str.Append("www.welvilia.com.tr/api/group*");
                        setting_str.Append("80*");

                    }
                    else
                    {
                        // Other modes send an empty host with the form's port.
                        setting_str.Append("*");
                        setting_str.Append(tb_wifi_port.Text + "*");
                    }
                    if (cb_ip_type.SelectedIndex == 0)
                    {
                        setting_str.Append( "0*" );
                    }
                    else
                    {
                        setting_str.Append("1*");
                    }
                }
                else
                {

                    setting_str.Append("2"+"***********");
                }
                setting_str.Append("#");
                setting_str.Append(wifi_ssid.Text);
                setting_str.Append(wifi_password.Password);
            }
            setting_str.Append("*"  + "end");

            return setting_str.ToString();

        }


        /// <summary>
        /// Checks the client, the port and the device capability, builds the settings from the form
        /// (which also validates them), and sends SetIotSettings with a 20 s timeout. On success a
        /// copy without the password becomes currentIotSettings and the password box is emptied.
        /// Any earlier failure throws before anything is stored, so the password box keeps its text
        /// for another try.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyIotSettingsAsync()
        {
            if (protocolClient == null)
            {
                throw new InvalidOperationException(
                    "Protocol client is not initialized.");
            }

            if (ser_port == null || !ser_port.IsOpen)
            {
                throw new InvalidOperationException(
                    "USB device is not connected.");
            }

            if (deviceInfo == null || !deviceInfo.SupportsIotSettings)
            {
                throw new InvalidOperationException(
                    "The connected device does not support IoT settings.");
            }

            // Build and validate the request from the current GUI model.
            torbedex.Protocol.IotSettings settings =
                BuildIotSettingsFromUi();

            byte[] payload =
                torbedex.Protocol.IotSettingsCodec.Encode(settings,true);

            await protocolClient.SendRequestAsync(
                torbedex.Protocol.ProtocolCommand.SetIotSettings,
                payload,
                timeoutMs: 20000);

            // Wi-Fi passwords are not kept in the GUI model after applying.
            settings.WifiPassword = string.Empty;
            currentIotSettings = settings;
            wifi_password.Password = string.Empty;
        }

        private static byte[] ParseIpv4(string text, string fieldName)
        {
            string value = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                // An empty field is sent as 0.0.0.0.
                return new byte[4];
            }

            string[] parts = value.Split('.');
            byte[] address = new byte[4];

            if (parts.Length != 4)
            {
                throw new InvalidOperationException(
                    fieldName + " is not a valid IPv4 address.");
            }

            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(parts[i], out address[i]))
                {
                    throw new InvalidOperationException(
                        fieldName + " is not a valid IPv4 address.");
                }
            }

            return address;
        }

        /// <summary>
        /// Reads the selected timezone text in the form UTC±HH:MM and returns the offset in
        /// minutes: UTC+03:30 gives 210 and UTC-05:00 gives -300. No selection, text that does not
        /// start with UTC or is shorter than 9 characters, or non-numeric hours or minutes give 0.
        /// </summary>
        private short GetUtcOffsetMinutes()
        {
            if (cb_timezone.SelectedItem == null)
            {
                return 0;
            }

            string selected =
                (cb_timezone.SelectedItem as System.Windows.Controls.ComboBoxItem)
                    ?.Content?.ToString() ?? "UTC+00:00";

            // Expected text format: UTC+03:30 / UTC-05:00.
            if (!selected.StartsWith("UTC") || selected.Length < 9)
            {
                return 0;
            }

            // Only '-' is treated as negative; any other character in that position counts as
            // positive.
            char sign = selected[3];
            if (!int.TryParse(selected.Substring(4, 2), out int hours))
            {
                return 0;
            }

            if (!int.TryParse(selected.Substring(7, 2), out int minutes))
            {
                return 0;
            }

            int total = hours * 60 + minutes;
            if (sign == '-')
            {
                total = -total;
            }

            return (short)total;
        }

        /// <summary>
        /// Connection modes that use the cloud service.
        /// </summary>
        private static bool IsCloudConnectionMode(int modeIndex)
        {
            // Indexes follow the cb_con_mode order mapped in BuildIotSettingsFromUi: 2 Cloud, 4
            // CloudModbus, 5 CloudTCP.
            switch (modeIndex)
            {
                case 2: // Cloud Only
                case 4: // Cloud + Modbus
                case 5: // Cloud + Raw TCP
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only index 2 uses the default cloud endpoint with no host or port from the form.
        /// </summary>
        private static bool IsCloudOnlyConnectionMode(int modeIndex)
        {
            return modeIndex == 2;
        }

        /// <summary>
        /// Indexes 4 and 5 use the default cloud host but still take a port from the form.
        /// </summary>
        private static bool IsCloudDualConnectionMode(int modeIndex)
        {
            return modeIndex == 4  /* Cloud + Modbus */ ||
                   modeIndex == 5; /* Cloud + Communication Port */
        }

        /// <summary>
        /// With Wi-Fi enabled, any encryption other than index 0 needs a non-blank password. The
        /// password box gets focus before the exception so the user can type at once.
        /// LoadIotSettingsToUi empties the box, so an encrypted network's password must be typed
        /// again before every apply.
        /// </summary>
        private void ValidateWifiPasswordBeforeApply()
        {
            // Password field is not used when Wi-Fi is disabled.
            if (cb_wifi_mode.SelectedIndex == 2)
            {
                return;
            }

            if (cb_wifi_encryp.SelectedIndex != 0 &&
                string.IsNullOrWhiteSpace(wifi_password.Password))
            {
                wifi_password.Focus();
                throw new InvalidOperationException(
                    "Wi-Fi password is required when encryption is not Open. Enter the password before applying settings.");
            }
        }

        /// <summary>
        /// Maps the Wi-Fi form to an IotSettings object, throwing InvalidOperationException with a
        /// user-facing message at the first invalid input. Combo indexes map to enums in the orders
        /// Station/AccessPoint/Disabled, TcpServer/TcpClient/Cloud/Modbus/CloudModbus/CloudTCP and
        /// Static/Dhcp, the reverse of LoadIotSettingsToUi. Keep-alive is forced on for modes 0, 3,
        /// 4 and 5. The send interval must be a positive whole number and is scaled to seconds with
        /// overflow checking, and ValidateIotSettingsForWrite runs last.
        /// </summary>
        private torbedex.Protocol.IotSettings BuildIotSettingsFromUi()
        {
            ValidateWifiPasswordBeforeApply();

            torbedex.Protocol.IotSettings settings =
                new torbedex.Protocol.IotSettings();

            // The schema version is fixed at 1 for every settings object built here.
            settings.SchemaVersion = 1;
            settings.DeviceId = tb_wifi_did.Text;

            // Wi-Fi role
            switch (cb_wifi_mode.SelectedIndex)
            {
                case 0:
                    settings.WifiMode = torbedex.Protocol.IotWifiMode.Station;
                    break;

                case 1:
                    settings.WifiMode = torbedex.Protocol.IotWifiMode.AccessPoint;
                    break;

                case 2:
                    settings.WifiMode = torbedex.Protocol.IotWifiMode.Disabled;
                    break;

                default:
                    throw new InvalidOperationException(
                        "Invalid Wi-Fi mode.");
            }

            // Connection mode
            switch (cb_con_mode.SelectedIndex)
            {
                case 0:
                    settings.ConnectionMode =
                        torbedex.Protocol.IotConnectionMode.TcpServer;
                    // The UTC offset is taken from the timezone combo in every connection mode.
                    settings.UtcOffsetMinutes = GetUtcOffsetMinutes();
                    break;

                case 1:
                    settings.ConnectionMode =
                        torbedex.Protocol.IotConnectionMode.TcpClient;
                    settings.UtcOffsetMinutes = GetUtcOffsetMinutes();
                    break;

                case 2:
                    settings.ConnectionMode =
                        torbedex.Protocol.IotConnectionMode.Cloud;
                    settings.UtcOffsetMinutes = GetUtcOffsetMinutes();
                    break;

                case 3:
                    settings.ConnectionMode =
                        torbedex.Protocol.IotConnectionMode.Modbus;
                    settings.UtcOffsetMinutes = GetUtcOffsetMinutes();
                    break;

                case 4:
                    settings.ConnectionMode =
                        torbedex.Protocol.IotConnectionMode.CloudModbus;
                    settings.UtcOffsetMinutes = GetUtcOffsetMinutes();
                    break;

                case 5:
                    settings.ConnectionMode =
                        torbedex.Protocol.IotConnectionMode.CloudTCP;
                    settings.UtcOffsetMinutes = GetUtcOffsetMinutes();
                    break;

                default:
                    throw new InvalidOperationException(
                        "Unsupported connection mode.");
            }

            // DHCP / Static
            switch (cb_ip_type.SelectedIndex)
            {
                case 0:
                    settings.IpMode =
                        torbedex.Protocol.IotIpMode.Static;
                    break;

                case 1:
                    settings.IpMode =
                        torbedex.Protocol.IotIpMode.Dhcp;
                    break;

                default:
                    throw new InvalidOperationException(
                        "Invalid IP mode.");
            }

            // Keep alive
            settings.KeepAlive =
                ConnectionModeRequiresKeepAlive(cb_con_mode.SelectedIndex) ||
                cb_keep_alive.IsChecked == true;

            // Storage sync comes only from its box; its interval check follows below.
            settings.KeepSynced =
                cb_keep_storage_sync.IsChecked == true;

            uint sendInterval;

            // Only whole numbers are accepted, so "1.5" is refused even with minutes selected.
            if (!uint.TryParse(
                    tb_wifi_send.Text.Trim(),
                    out sendInterval))
            {
                throw new InvalidOperationException(
                    "Invalid send interval.");
            }

            if (sendInterval == 0)
            {
                throw new InvalidOperationException(
                    "Send interval must be greater than zero.");
            }

            switch (cm_wifi_time_unit.SelectedIndex)
            {
                case 0: // Seconds
                    settings.SendIntervalSeconds = sendInterval;
                    break;

                case 1: // Minutes
                    // checked makes the multiplication throw OverflowException instead of
                    // wrapping; 1,200,000 hours is beyond the uint range and throws.
                    settings.SendIntervalSeconds =
                        checked(sendInterval * 60u);
                    break;

                case 2: // Hours
                    settings.SendIntervalSeconds =
                        checked(sendInterval * 3600u);
                    break;

                default:
                    throw new InvalidOperationException(
                        "Invalid send interval unit.");
            }

            // Storage synchronization requires at least one record per
            // send window.
            if (settings.KeepSynced)
            {
                // The check needs the logging period from the last connect; without it the apply
                // is refused.
                if (currentDeviceSettings == null ||
                    currentDeviceSettings.LoggingPeriodMs == 0)
                {
                    throw new InvalidOperationException(
                        "Cannot validate storage synchronization: the device recording interval is unavailable. Reconnect to the device and try again.");
                }

                // ulong keeps seconds × 1000 from overflowing. Send 60 s against logging 5 min
                // gives 60,000 < 300,000 and is refused.
                ulong sendIntervalMs =
                    (ulong)settings.SendIntervalSeconds * 1000ul;

                ulong recordingIntervalMs =
                    currentDeviceSettings.LoggingPeriodMs;

                if (sendIntervalMs < recordingIntervalMs)
                {
                    TimeSpan sendTime =
                        TimeSpan.FromMilliseconds(sendIntervalMs);

                    TimeSpan recordingTime =
                        TimeSpan.FromMilliseconds(recordingIntervalMs);

                    throw new InvalidOperationException(
                        "Send interval time must be greater than or equal to the recording time when 'Sync storage with Cloud' is enabled.\n\n" +
                        "Send interval: " + sendTime + "\n" +
                        "Recording interval: " + recordingTime);
                }
            }

            settings.Ssid = wifi_ssid.Text.Trim();
            settings.WifiPassword = wifi_password.Password;

            // An empty field is sent as 0.0.0.0. The static IP fields are parsed in DHCP mode too,
            // so their text must be empty or a valid address.
            settings.StaticIp = ParseIpv4(tb_static_ip.Text, "Static IP");
            settings.Subnet = ParseIpv4(tb_subnet.Text, "Subnet mask");
            settings.Gateway = ParseIpv4(tb_gateway.Text, "Gateway");
            settings.Dns = ParseIpv4(tb_dns.Text, "DNS");

            int connectionModeIndex = cb_con_mode.SelectedIndex;

            // Cloud Only sends the default host with port 80 whatever the form shows.
            if (IsCloudOnlyConnectionMode(connectionModeIndex))
            {
                // Cloud Only does not require user-entered remote endpoint fields.
                settings.RemoteHost = "default";
                settings.RemotePort = 80;
            }
            else
            {
                // The dual cloud modes use the default host with the form's port; other modes use
                // both host and port from the form.
                settings.RemoteHost = IsCloudDualConnectionMode(connectionModeIndex)
                    ? "default"
                    : tb_wifi_ip.Text.Trim();

                // NumberStyles.None accepts digits only, with no sign, spaces or separators; "0"
                // and values above 65535 fail.
                if (!ushort.TryParse(
                        tb_wifi_port.Text.Trim(),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out ushort remotePort) ||
                    remotePort == 0)
                {
                    throw new InvalidOperationException(
                        IsCloudDualConnectionMode(connectionModeIndex)
                            ? "Enter a valid TCP listening port (1-65535) for the combined Cloud mode."
                            : "Enter a valid server port (1-65535).");
                }

                settings.RemotePort = remotePort;
            }

            ValidateIotSettingsForWrite(settings);

            return settings;
        }
        /// <summary>
        /// Final checks on a built settings object. Nothing more is required when Wi-Fi is
        /// disabled; station mode needs an SSID; access-point mode cannot use a static IP. Cloud
        /// and TcpClient need a host and a port, TcpServer a port, and the remaining connection
        /// modes pass without endpoint checks.
        /// </summary>
        private static void ValidateIotSettingsForWrite(torbedex.Protocol.IotSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (settings.WifiMode == torbedex.Protocol.IotWifiMode.Disabled)
            {
                return;
            }

            if (settings.WifiMode == torbedex.Protocol.IotWifiMode.Station &&
                string.IsNullOrWhiteSpace(settings.Ssid))
            {
                throw new InvalidOperationException(
                    "SSID is required in router mode.");
            }

            if (settings.WifiMode == torbedex.Protocol.IotWifiMode.AccessPoint &&
                settings.IpMode == torbedex.Protocol.IotIpMode.Static)
            {
                throw new InvalidOperationException(
                    "Static station IP cannot be used in Stand Alone mode.");
            }

            switch (settings.ConnectionMode)
            {
                case torbedex.Protocol.IotConnectionMode.Cloud:
                case torbedex.Protocol.IotConnectionMode.TcpClient:
                    if (string.IsNullOrWhiteSpace(settings.RemoteHost))
                    {
                        throw new InvalidOperationException(
                            "Server address is required.");
                    }

                    if (settings.RemotePort == 0)
                    {
                        throw new InvalidOperationException(
                            "Server port is required.");
                    }
                    break;

                case torbedex.Protocol.IotConnectionMode.TcpServer:
                    if (settings.RemotePort == 0)
                    {
                        throw new InvalidOperationException(
                            "TCP server port is required.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies the Wi-Fi settings unless USB real-time reading runs; the Apply button stays
        /// disabled while the request is in progress and is enabled again in finally.
        /// </summary>
        private async void wifi_setting(object sender, RoutedEventArgs e)
        {
            if (real_value_read)
            {
                System.Windows.MessageBox.Show(
                    "Please Stop RealTime Reading First",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return;
            }

            try
            {
                wifi_apply.IsEnabled = false;

                await ApplyIotSettingsAsync();

                System.Windows.MessageBox.Show(
                    "Wi-Fi settings were applied successfully.",
                    "Wi-Fi Settings",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "Wi-Fi Settings",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
            finally
            {
                wifi_apply.IsEnabled = true;
            }
        }

        private void cb_keep_alive_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The TCP mode, PC IP and port are editable only for connection type 1.
        /// </summary>
        private void cb_con_type_changed(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (cb_con_type.SelectedIndex == 1)
                {
                    cb_tcp_mode.IsEnabled = true;
                    pc_ip.IsEnabled = true;
                    tb_port.IsEnabled = true;
                }
                else
                {
                    cb_tcp_mode.IsEnabled = false;
                    pc_ip.IsEnabled = false;
                    tb_port.IsEnabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the calibration window with a CalibrationClient over the shared ProtocolClient and
        /// the current settings; refused until a device is connected and its settings are loaded.
        /// </summary>
        void Calibrate_page(object sender, RoutedEventArgs e)
        {
            if (device_con == 0 || currentDeviceSettings == null)
            {
                System.Windows.MessageBox.Show(
                    "Please connect to the device and load its settings first.",
                    "Calibration",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            torbedex.CalibrationSupport.CalibrationClient client =
                new torbedex.CalibrationSupport.CalibrationClient(protocolClient);
            Calibration calibration = new Calibration(this, client, currentDeviceSettings);
            calibration.Show();
        }

        private void cb_gsm_sleep_ch(object sender, RoutedEventArgs e)
        {
            if (cb_gsm_sleep.IsChecked == true)
            {
                cb_gsm_sleep.IsEnabled = true;

            }
        }
        /// <summary>
        /// GSM connection test for gsm_test_thread. It hides the test and save buttons, shows the
        /// progress text box, then polls up to 20 times, 2 s apart, appending each reply piece that
        /// follows "TRP" as a line; a reply containing "TRP5" ends the test. The buttons and wait
        /// bar are restored on the UI thread at the end.
        /// </summary>
        void test_connection_gsm()
        {

                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    wait_test.IsIndeterminate = true;
                }));

                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    wait_test.Visibility = Visibility.Visible;
                }));

                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    Test_GSM.Visibility = Visibility.Hidden;
                }));
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    save_gsm.Visibility = Visibility.Hidden;
                }));

            StringBuilder strb = new StringBuilder();
            Thread.Sleep(2000);

            readData  ="";
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                 tb_gsm_Test.Visibility = Visibility.Visible;
        }));

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
            tb_gsm_Test.Document.Blocks.Clear();
        }));

            int count = 0;
            // Without the expected marker in the first reply, count is set to 20 so the poll loop
            // is skipped and the timeout message shows.
            if (!readData.Contains("aepack"))
            {
                System.Windows.MessageBox.Show("Try Agin", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                count = 20;
            }
            else
            {
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    tb_gsm_Test.AppendText("Connection Test in Progress....\r\n");
               
                }));
            }
            
            while (count < 20)
            {
                Thread.Sleep(2000);
                readData = "";
                strb.Append(readData);

                count++;
                if (readData.Contains("TRP"))
                {
                    int startIndex = readData.IndexOf("TRP");
                    string[] temp_str = readData.Substring(startIndex).Split(new[] { "TRP" }, StringSplitOptions.None);
                    for (int i = 0; i < temp_str.Length; i++)
                    {
                        if (temp_str[i].Length > 1)
                        {
                            // Each piece up to its first ';', minus its first two characters, is
                            // shown as one line.
                            string temp = temp_str[i].Split(';')[0].Substring(2) + "\r\n";
                            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                                delegate ()
                                {
                                    tb_gsm_Test.AppendText(temp);
                                   
                                }));
                        }
                    }
                    // count goes back down for a reply with results, so only polls without results
                    // use up the 20 tries.
                    count = count - 1;
                }
                if (readData.Contains("TRP5"))
                {
                    break;
                }
            }

            // count reaching 20 means the final marker never came.
            if (count >= 20)
            {
                System.Windows.MessageBox.Show("Timout, Please Check Simcard or network", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
            else
            {
                System.Windows.MessageBox.Show("Connection Test Finished", "Connection Test", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_test.IsIndeterminate = false;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                wait_test.Visibility = Visibility.Hidden;
            }));

            
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                Test_GSM.Visibility = Visibility.Visible;
            }));
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
                save_gsm.Visibility = Visibility.Visible;
            }));
        }

        private void tb_gsm_Test_Scroll(object sender, ScrollEventArgs e)
        {
        }

        /// <summary>
        /// The test runs on its own thread because it sleeps for seconds between polls;
        /// IsBackground is left false, so it is a foreground thread.
        /// </summary>
        private void Test_GSM_Clk(object sender, RoutedEventArgs e)
        {
            gsm_test_thread = new Thread(test_connection_gsm);
            
            gsm_test_thread.Start();
        }

        /// <summary>
        /// Maps log statuses to the texts the other paths use, so the grid, charts and CSV share
        /// one set; Invalid and unknown values give "Invalid".
        /// </summary>
        static string DeviceLogStatusToText(torbedex.Protocol.DeviceLogStatus status)
        {
            switch (status)
            {
                case torbedex.Protocol.DeviceLogStatus.Normal:
                    return "Normal";
                case torbedex.Protocol.DeviceLogStatus.OverRange:
                    return "Over_Range";
                case torbedex.Protocol.DeviceLogStatus.UnderRange:
                    return "Under_Range";
                case torbedex.Protocol.DeviceLogStatus.Invalid:
                default:
                    return "Invalid";
            }
        }

        /// <summary>
        /// Downloads the whole device log over USB and turns each record's parameter values into
        /// grid rows. USB real-time reading, if running, is stopped first and restarted afterwards,
        /// also after a failed download, as long as the device is still connected. Download and
        /// conversion run on pool threads, and progress goes through Progress&lt;double&gt; to the
        /// wait bar. With the date filter on, records from the start day at 00:00 up to the
        /// midnight after the end day are kept.
        /// </summary>
        async System.Threading.Tasks.Task DownloadDeviceLogAsync()
        {
            if (device_con == 0 ||
                ser_port == null ||
                !ser_port.IsOpen)
            {
                throw new InvalidOperationException(
                    "USB device is not connected.");
            }

            if (currentDeviceSettings == null)
            {
                throw new InvalidOperationException(
                    "Device settings are not loaded.");
            }

            DateTime? startFilter = null;
            DateTime? endFilter = null;

            if (d_filter.IsChecked == true)
            {
                if (!dpk_start.SelectedDate.HasValue || !dpk_end.SelectedDate.HasValue)
                {
                    throw new InvalidOperationException(
                        "Please select valid dates.");
                }

                startFilter = dpk_start.SelectedDate.Value.Date;
                // AddDays(1) puts the end at the next midnight and the comparison below excludes
                // it, so the whole end day is kept; equal start and end give a 24-hour window.
                endFilter = dpk_end.SelectedDate.Value.Date.AddDays(1);

                // Because of AddDays(1), equal dates pass and only a start after the end is
                // refused.
                if (startFilter.Value >= endFilter.Value)
                {
                    throw new InvalidOperationException(
                        "End date must not be before start date.");
                }
            }

            // The count of the parameter list, passed to DownloadAllAsync as the expected number
            // of values.
            byte expectedParameterCount =
                (byte)currentDeviceSettings.Parameters.Count;

            // ToDictionary throws on a repeated parameter number. The map names each value and
            // skips numbers the settings do not contain.
            Dictionary<byte, torbedex.Settings.DeviceParameterSettings> parameterSettings =
                currentDeviceSettings
                    .Parameters
                    .Where(p => p != null)
                    .ToDictionary(
                        p => p.Number,
                        p => p);

            logged_values.Clear();
            logged_table.ItemsSource = null;

            wait_download.Minimum = 0;
            wait_download.Maximum = 100;
            wait_download.Value = 0;
            wait_download.IsIndeterminate = false;
            wait_download.Visibility = Visibility.Visible;

            int lastProgress = -1;

            // Progress<T> posts the callback to the UI context captured here. The value is clamped
            // to 0..100 and cut to a whole percent, and the bar changes only when that percent
            // changes: 42.1 and then 42.9 both give 42 and update it once.
            IProgress<double> progress =
                new Progress<double>(value =>
                {
                    int percent =
                        (int)Math.Max(
                            0,
                            Math.Min(100, value));

                    if (percent != lastProgress)
                    {
                        lastProgress = percent;
                        wait_download.Value = percent;
                    }
                });

            // Stop GUI real-time reading before touching the COM port so that
            // the download does not compete with the real-time traffic.
            bool restartRealtimeAfterDownload =
                realtimeController != null && realtimeController.IsRunning;
            if (restartRealtimeAfterDownload)
            {
                // The flag is cleared with the stop so other handlers do not see a running reader
                // during the download.
                await realtimeController.StopAsync();
                real_value_read = false;
            }

            List<torbedex.Protocol.DeviceLogRecord> records;
            try
            {
                // Task.Run keeps the download off the UI thread, and ConfigureAwait(false) lets it
                // continue on a pool thread.
                records = await System.Threading.Tasks.Task.Run(
                    async () => await deviceLogClient
                        .DownloadAllAsync(expectedParameterCount, progress)
                        .ConfigureAwait(false));
            }
            finally
            {
                // Placed in finally so a failed download still brings real-time reading back when
                // the device is still connected and its settings are loaded.
                if (restartRealtimeAfterDownload && device_con != 0 && ser_port != null && ser_port.IsOpen && currentDeviceSettings != null)
                {
                    realtimeController.Configure(currentDeviceSettings);
                    await realtimeController.StartAsync();
                    real_value_read = true;
                }
            }

            // Keep record conversion off the UI thread.
            List<Fill_Logg_Grid> rows =
                await System.Threading.Tasks.Task.Run(() =>
                {
                    List<Fill_Logg_Grid> temp =
                        new List<Fill_Logg_Grid>();

                    foreach (torbedex.Protocol.DeviceLogRecord record in records)
                    {
                        // Timestamps are Unix seconds converted with no time-zone offset, and the
                        // filter compares them with the picker days as they are.
                        DateTime date =
                            DateTimeOffset
                                .FromUnixTimeSeconds(record.Timestamp)
                                .UtcDateTime;

                        if (startFilter.HasValue
                            && (date < startFilter.Value
                                || date >= endFilter.Value))
                        {
                            continue;
                        }

                        foreach (torbedex.Protocol.DeviceLogParameterValue p
                                 in record.Parameters)
                        {
                            torbedex.Settings.DeviceParameterSettings setting;

                            if (!parameterSettings.TryGetValue(
                                    p.Number,
                                    out setting))
                            {
                                continue;
                            }

                            // "0.###" gives up to three decimals with a dot: 12.34567 shows as
                            // 12.346 and 5.0 as 5.
                            temp.Add(new Fill_Logg_Grid
                            {
                                Probe = setting.Name,
                                Value = p.Value.ToString("0.###", CultureInfo.InvariantCulture),
                                Status = DeviceLogStatusToText(p.Status),
                                Date = date.ToString("yy/MM/dd", CultureInfo.InvariantCulture),
                                Time = date.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                            });
                        }
                    }

                    return temp;
                });

            // The new list replaces logged_values, which show_charts and ToCSV read.
            logged_values = rows;
            logged_table.ItemsSource = logged_values;
            wait_download.Value = 100;
        }

        /// <summary>
        /// Starts usb_Data_Recover on a background thread with read_mem_type 0 and the date filter
        /// taken from the form. SelectedDate.Value throws when the filter is checked and a picker
        /// has no date.
        /// </summary>
        private void Recover_data(object sender, RoutedEventArgs e)
        {
            if (real_value_read)
            {
                System.Windows.MessageBox.Show("Please Stop RealTime Reading First", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }
            if (real_value_read)
            {
                System.Windows.MessageBox.Show("Please Stop Real Value Reading First", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (cb_mem_type.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show("Please Select Memory To download ", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }


            read_mem_type = 0;

            if (d_filter.IsChecked == true)
            {
                filter = true;
                s_date = dpk_start.SelectedDate.Value.Date.ToString("yy/MM/dd");
                e_date = dpk_end.SelectedDate.Value.Date.ToString("yy/MM/dd");


            }
            else
            {

                filter = false;
            }
            form1ref = this;
            newThread = new Thread(usb_Data_Recover);
            newThread.IsBackground = true;
            newThread.Start();
            
        }

        /// <summary>
        /// Any source other than BuiltIn counts as external.
        /// </summary>
        bool IsExternalSensorSource(byte sensorSource)
        {
            return sensorSource != (byte)torbedex.Settings.SensorSource.BuiltIn;
        }



        /// <summary>
        /// Same rules as the clock display in ConnectDeviceAsync but with invariant formatting:
        /// null gives "-", all-zero fields "Not set", otherwise zero-padded yyyy-MM-dd HH:mm:ss.
        /// </summary>
        static string FormatDeviceDateTime(
            torbedex.Settings.DeviceDateTime value)
        {
            if (value == null)
            {
                return "-";
            }

            if (value.Year == 0 &&
                value.Month == 0 &&
                value.Day == 0 &&
                value.Hour == 0 &&
                value.Minute == 0 &&
                value.Second == 0)
            {
                return "Not set";
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
                value.Year,
                value.Month,
                value.Day,
                value.Hour,
                value.Minute,
                value.Second);
        }

        /// <summary>
        /// Shows a millisecond period in the largest unit that keeps the number at least 1: under
        /// 60 s in seconds, under an hour in minutes, else hours, with up to three decimals in the
        /// current culture, which ReadTimeFromUiMs tries first. 90,000 ms shows 1.5 minutes and
        /// 5,000 ms 5 seconds; 3,601,000 ms shows 1 hour, since three decimals cannot hold the
        /// extra second.
        /// </summary>
        void SetTimeValueToUi(
            uint milliseconds,
            TextBox textBox,
            System.Windows.Controls.ComboBox unitCombo)
        {
            double seconds = milliseconds / 1000.0;

            if (seconds < 60)
            {
                textBox.Text = seconds.ToString("0.###");
                unitCombo.SelectedIndex = 0;
            }
            else if (seconds < 3600)
            {
                textBox.Text = (seconds / 60.0).ToString("0.###");
                unitCombo.SelectedIndex = 1;
            }
            else
            {
                textBox.Text = (seconds / 3600.0).ToString("0.###");
                unitCombo.SelectedIndex = 2;
            }
        }
       

        /// <summary>
        /// Throws unless the client exists and the port is open and marked connected, then sends
        /// ResetBatteryUsage with a 2 s timeout.
        /// </summary>
        async System.Threading.Tasks.Task ResetBatteryUsageAsync()
        {
            if (protocolClient == null)
            {
                throw new InvalidOperationException(
                    "Protocol client is not initialized.");
            }

            if (ser_port == null || !ser_port.IsOpen || device_con == 0)
            {
                throw new InvalidOperationException(
                    "USB device is not connected.");
            }

            await protocolClient.SendRequestAsync(
                torbedex.Protocol.ProtocolCommand.ResetBatteryUsage,
                null,
                timeoutMs: 2000);
        }

        /// <summary>
        /// Rebuilds the editable grid from settings. Row numbers come from list position (i + 1),
        /// not from the stored Number, and null entries are skipped but still use up a position:
        /// with entries A, null, C, C gets number 3. A row is external when its external flag is
        /// set or its external type is non-zero.
        /// </summary>
        void LoadParametersToGrid(torbedex.Settings.DeviceSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            parameterGridItems.Clear();

            if (settings.Parameters == null)
            {
                sensor_table.ItemsSource = parameterGridItems;
                return;
            }

            for (int i = 0; i < settings.Parameters.Count; i++)
            {
                torbedex.Settings.DeviceParameterSettings parameter =
                    settings.Parameters[i];

                if (parameter == null)
                {
                    continue;
                }
                // Either signal marks the row external, so a type chosen without enabling it still
                // shows the scaling fields.
                bool isExternal = parameter.ExternalEnabled || parameter.ExternalSensorType != 0;
                

                ParameterGridItem row = new ParameterGridItem
                {
                    Number = (byte)(i + 1),

                    Name = parameter.Name,
                    SensorSource = parameter.SensorSource,
                    ExternalSensorType = parameter.ExternalSensorType,
                    SignalMin = parameter.SignalMin,
                    SignalMax = parameter.SignalMax,
                    ValueMin = parameter.ValueMin,
                    ValueMax = parameter.ValueMax,

                    Unit = parameter.Unit,
                    AlarmMin = parameter.NormalMin,
                    AlarmMax = parameter.NormalMax,
                    AlarmWindow =
                        parameter.AlarmWindow,
                    AlarmEnabled =
                        parameter.AlarmEnabled,
                    CloudStreamId =
                        parameter.CloudStreamId,
                    Offset =
                        parameter.Offset,
                    ExternalEnabled =
                        parameter.ExternalEnabled,
                    IsExternal =
                        isExternal
                };

                parameterGridItems.Add(row);
            }

            sensor_table.ItemsSource = parameterGridItems;
        }



		/// <summary>
		/// Returns dotted text for a 4-byte array and an empty string for null or any other length;
		/// ParseIpv4 reads the empty box back as 0.0.0.0.
		/// </summary>
		static string FormatIpv4(byte[] address)
		{
			if (address == null || address.Length != 4)
			{
				return string.Empty;
			}

			return string.Format(
				"{0}.{1}.{2}.{3}",
				address[0],
				address[1],
				address[2],
				address[3]);
		}

        /// <summary>
        /// Indexes 0 (TcpServer), 3 (Modbus), 4 (CloudModbus) and 5 (CloudTCP) require keep-alive;
        /// 1 (TcpClient) and 2 (Cloud) leave it to the user.
        /// </summary>
        static bool ConnectionModeRequiresKeepAlive(int selectedIndex)
        {
            return selectedIndex == 0 ||
                   selectedIndex == 3 ||
                   selectedIndex == 4 ||
                   selectedIndex == 5;
        }

        /// <summary>
        /// Recomputes which Wi-Fi controls are editable from the current combo selections. Cloud
        /// modes put "default" in the host box; Cloud Only also forces port 80, while the dual
        /// cloud modes fill 80 only when the port is blank. IP type and static fields are editable
        /// only in station or disabled mode, and keep-alive is forced on and locked when the mode
        /// requires it and Wi-Fi is not disabled.
        /// </summary>
        void UpdateWifiSettingsUiState()
        {
            if (!wifiUiReady)
            {
                return;
            }

            // Controls can still be null while the window is being built, when selection events
            // fire early.
            if (cb_wifi_mode == null ||
                cb_con_mode == null ||
                cb_ip_type == null ||
                wifi_ssid == null ||
                wifi_password == null ||
                cb_wifi_encryp == null ||
                tb_wifi_send == null ||
                cm_wifi_time_unit == null ||
                tb_wifi_did == null ||
                tb_static_ip == null ||
                tb_subnet == null ||
                tb_gateway == null ||
                tb_dns == null ||
                tb_wifi_ip == null ||
                tb_wifi_port == null ||
                cb_keep_alive == null)
            {
                return;
            }

            bool isDisabled =
                cb_wifi_mode.SelectedIndex == 2;

            bool isStation =
                cb_wifi_mode.SelectedIndex == 0;

            bool usesStaticIp =
                cb_ip_type.SelectedIndex == 0;

            bool requiresKeepAlive =
                ConnectionModeRequiresKeepAlive(cb_con_mode.SelectedIndex);

            bool usesRemoteEndpoint =
                cb_con_mode.SelectedIndex == 1;

            bool isCloudMode =
                IsCloudConnectionMode(cb_con_mode.SelectedIndex);

            bool isCloudOnlyMode =
                IsCloudOnlyConnectionMode(cb_con_mode.SelectedIndex);

            bool isCloudDualMode =
                IsCloudDualConnectionMode(cb_con_mode.SelectedIndex);

            if (isCloudMode)
            {
                tb_wifi_ip.Text = "default";

                if (isCloudOnlyMode)
                {
                    tb_wifi_port.Text = "80";
                }
                else if (isCloudDualMode &&
                         string.IsNullOrWhiteSpace(tb_wifi_port.Text))
                {
                    tb_wifi_port.Text = "80";
                }
            }

            cb_wifi_mode.IsEnabled =
                true;

            wifi_ssid.IsEnabled =
                true;

            wifi_password.IsEnabled =
                true;

            cb_wifi_encryp.IsEnabled =
                true;

            cb_con_mode.IsEnabled =
                true;

            tb_wifi_send.IsEnabled =
                true;

            cm_wifi_time_unit.IsEnabled =
                true;

            tb_wifi_did.IsEnabled =
                true;

            // Access-point mode locks the IP type, which must stay DHCP there.
            cb_ip_type.IsEnabled =
                isStation || isDisabled;

            bool staticFieldsEnabled =
                usesStaticIp && (isStation || isDisabled);

            tb_static_ip.IsEnabled =
                staticFieldsEnabled;

            tb_subnet.IsEnabled =
                staticFieldsEnabled;

            tb_gateway.IsEnabled =
                staticFieldsEnabled;

            tb_dns.IsEnabled =
                staticFieldsEnabled;

            // The host is editable for TcpClient or with Wi-Fi disabled, and never in cloud modes,
            // whose host is fixed to "default".
            tb_wifi_ip.IsEnabled =
                !isCloudMode && (usesRemoteEndpoint || isDisabled);

            // The port stays editable for the keep-alive modes, TcpClient and disabled Wi-Fi, but
            // not for Cloud Only, whose port is fixed to 80.
            tb_wifi_port.IsEnabled =
                !isCloudOnlyMode && (requiresKeepAlive || usesRemoteEndpoint || isDisabled);

            cb_keep_alive.IsEnabled =
                true;

            // With a keep-alive mode and Wi-Fi enabled the box is checked and locked, matching
            // BuildIotSettingsFromUi, which forces keep-alive on for these modes.
            if (requiresKeepAlive && !isDisabled)
            {
                cb_keep_alive.IsChecked = true;
                cb_keep_alive.IsEnabled = false;
            }
        }

        void WifiSettings_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!wifiUiReady)
            {
                return;
            }

            UpdateWifiSettingsUiState();
        }

        /// <summary>
        /// Builds "UTC±HH:MM" from minutes and selects the combo item with exactly that text: -300
        /// becomes "UTC-05:00" and 0 "UTC+00:00". The foreach casts each item, so every item must
        /// be a ComboBoxItem.
        /// </summary>
        void SetTimezoneFromUtcOffset(short utcOffsetMinutes)
        {
            char sign = utcOffsetMinutes >= 0 ? '+' : '-';
            int absMinutes = Math.Abs((int)utcOffsetMinutes);

            int hours = absMinutes / 60;
            int minutes = absMinutes % 60;

            string text = string.Format(
                CultureInfo.InvariantCulture,
                "UTC{0}{1:00}:{2:00}",
                sign,
                hours,
                minutes);

            foreach (
                System.Windows.Controls.ComboBoxItem item in
                cb_timezone.Items)
            {
                if (item.Content?.ToString() == text)
                {
                    cb_timezone.SelectedItem = item;
                    return;
                }
            }

            // Offsets that are not in the list leave the selection empty.
            cb_timezone.SelectedIndex = -1;
        }

        /// <summary>
        /// Fills the device labels, time boxes and parameter grid from settings. The model falls
        /// back to "Model ID n" when no product name is known. Only null parameter entries are
        /// skipped here, so blank names still take a line, unlike the list ConnectDeviceAsync
        /// writes afterwards.
        /// </summary>
        void LoadSettingsToUi(torbedex.Settings.DeviceSettings settings, torbedex.Protocol.DeviceInfo deviceInfo)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (deviceInfo != null && !string.IsNullOrEmpty(deviceInfo.ProductName))
            {
                model.Text = deviceInfo.ProductName;
            }
            else
            {
                model.Text = "Model ID " +
                             settings.DeviceModel.ToString(
                                 CultureInfo.InvariantCulture);
            }

            id.Text = settings.DeviceId ?? string.Empty;

            StringBuilder parameterList = new StringBuilder();

            if (settings.Parameters != null)
            {
                for (int i = 0; i < settings.Parameters.Count; i++)
                {
                    torbedex.Settings.DeviceParameterSettings parameter =
                        settings.Parameters[i];

                    if (parameter == null)
                    {
                        continue;
                    }

                    if (parameterList.Length > 0)
                    {
                        parameterList.AppendLine();
                    }

                    parameterList.Append(parameter.Name);
                }
            }

            parameters.Text = parameterList.ToString();
            device_time.Text = FormatDeviceDateTime(settings.DateTime);

            SetTimeValueToUi(
                settings.SamplingPeriodMs,
                tb_reftime,
                cb_time_unit);

            SetTimeValueToUi(
                settings.LoggingPeriodMs,
                tb_logg_time,
                cb_logg_time_unit);

            LoadParametersToGrid(settings);
        }

        /// <summary>
        /// Shows IoT settings in the Wi-Fi form. Unknown enum values fall back to Disabled, Cloud
        /// and DHCP. The send interval is shown in the largest unit that divides it exactly: 7200 s
        /// as 2 hours, 90 s as 90 seconds. The password box is always emptied, port 0 shows as
        /// empty, and UpdateWifiSettingsUiState runs last and may overwrite the host and port for
        /// cloud modes.
        /// </summary>
        void LoadIotSettingsToUi(torbedex.Protocol.IotSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            tb_wifi_did.Text = settings.DeviceId ?? string.Empty;
            // The timezone combo is set before the mode combos, whose selection events refresh the
            // panel state.
            SetTimezoneFromUtcOffset(settings.UtcOffsetMinutes);

            switch (settings.WifiMode)
            {
                case torbedex.Protocol.IotWifiMode.Station:
                    cb_wifi_mode.SelectedIndex = 0;
                    break;

                case torbedex.Protocol.IotWifiMode.AccessPoint:
                    cb_wifi_mode.SelectedIndex = 1;
                    break;

                case torbedex.Protocol.IotWifiMode.Disabled:
                default:
                    cb_wifi_mode.SelectedIndex = 2;
                    break;
            }

            switch (settings.ConnectionMode)
            {
                case torbedex.Protocol.IotConnectionMode.TcpServer:
                    cb_con_mode.SelectedIndex = 0;
                    break;

                case torbedex.Protocol.IotConnectionMode.TcpClient:
                    cb_con_mode.SelectedIndex = 1;
                    break;

                case torbedex.Protocol.IotConnectionMode.Cloud:
                    cb_con_mode.SelectedIndex = 2;
                    break;

                case torbedex.Protocol.IotConnectionMode.Modbus:
                    cb_con_mode.SelectedIndex = 3;
                    break;

                case torbedex.Protocol.IotConnectionMode.CloudModbus:
                    cb_con_mode.SelectedIndex = 4;
                    break;

                case torbedex.Protocol.IotConnectionMode.CloudTCP:
                    cb_con_mode.SelectedIndex = 5;
                    break;

                default:
                    cb_con_mode.SelectedIndex = 2;
                    break;
            }

            switch (settings.IpMode)
                {
                    case torbedex.Protocol.IotIpMode.Static:
                        cb_ip_type.SelectedIndex = 0;
                        break;

                    case torbedex.Protocol.IotIpMode.Dhcp:
                    default:
                        cb_ip_type.SelectedIndex = 1;
                        break;
                }

            cb_keep_alive.IsChecked = settings.KeepAlive;
            cb_keep_storage_sync.IsChecked = settings.KeepSynced;

            uint seconds = settings.SendIntervalSeconds;

            // Hours are tried first, so 3600 s shows as 1 hour rather than 60 minutes; 0 falls
            // through to seconds.
            if (seconds > 0 && seconds % 3600 == 0)
            {
                tb_wifi_send.Text = (seconds / 3600).ToString();
                cm_wifi_time_unit.SelectedIndex = 2;
            }
            else if (seconds > 0 && seconds % 60 == 0)
            {
                tb_wifi_send.Text = (seconds / 60).ToString();
                cm_wifi_time_unit.SelectedIndex = 1;
            }
            else
            {
                tb_wifi_send.Text = seconds.ToString();
                cm_wifi_time_unit.SelectedIndex = 0;
            }

            wifi_ssid.Text = settings.Ssid ?? string.Empty;
            wifi_password.Password = string.Empty;

            tb_static_ip.Text = FormatIpv4(settings.StaticIp);
            tb_subnet.Text = FormatIpv4(settings.Subnet);
            tb_gateway.Text = FormatIpv4(settings.Gateway);
            tb_dns.Text = FormatIpv4(settings.Dns);

            tb_wifi_ip.Text = settings.RemoteHost ?? string.Empty;
            tb_wifi_port.Text =
                settings.RemotePort == 0
                    ? string.Empty
                    : settings.RemotePort.ToString();

            wifi_par.Visibility = Visibility.Visible;
            wifi_par.IsEnabled = true;
            UpdateWifiSettingsUiState();
        }

        /// <summary>
        /// Receive state of one server connection: the socket, a 5000-byte receive buffer, the text
        /// buffer, and a UTF-8 decoder kept across reads so split characters decode correctly.
        /// DeviceId is bound by the first hello or realtime message that names one, and RemoteIp is
        /// taken at accept.
        /// </summary>
        public class StateObject
        {
            public Socket workSocket;
            public const int BufferSize = 5000;
            public string DeviceId;
            public string RemoteIp;
            public int tabel_check;
            public int mes_num;
            public int start_flag;
            public byte[] buffer = new byte[BufferSize];
            public StringBuilder sb = new StringBuilder();
            public Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
        }

        /// <summary>
        /// Static TCP server for JSON real-time messages. StartListening loops on one thread,
        /// posting one BeginAccept at a time and waiting on allDone until AcceptCallback signals;
        /// each accepted socket then reads in its own ReadCallback chain that splits the stream
        /// into JSON objects. All state is static and shared, and the window is reached through
        /// MainWindow.form1ref.
        /// </summary>
        public class AsynchronousSocketListener
        {
            public static IPEndPoint destination;
            /// <summary>
            /// Closed by stoplistening and by StartListening on exit.
            /// </summary>
            public static Socket listener;
            public static Socket[] table = new Socket[100];
            public static Socket[] clients = new Socket[100];
            public static string[] active_users = null;
            public static string[] times = new string[100];
            public static int server_flag = 0;
            /// <summary>
            /// Reset before each BeginAccept and set by AcceptCallback, so StartListening waits for
            /// one accept at a time.
            /// </summary>
            public static ManualResetEvent allDone = new ManualResetEvent(false);

            public static class GlobalVar
            {
                public const string GlobalString = "";
                private static int num;
                public static int GlobalValue
                {
                    get { return num; }
                    set { num = value; }
                }
            }

            /// <summary>
            /// Closing the socket completes a pending BeginAccept, which runs AcceptCallback and
            /// releases StartListening. Errors, such as a listener that was never created, are
            /// ignored.
            /// </summary>
            public static void stoplistening()
            {
                try
                {
                    listener.Close();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Runs on the thread started by start_server() and blocks there. pc_ip must contain a
            /// literal IPv4 address (IPAddress.Parse accepts no host name), and errors are shown in
            /// a message box.
            /// </summary>
            public static void StartListening()
            {
                try
                {
                    // IPAddress.Parse accepts only a literal address, and the port text must be
                    // numeric.
                    destination = new IPEndPoint(IPAddress.Parse(MainWindow.ip_adr), Convert.ToInt32(MainWindow.port));
                    listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        // DontLinger and ReuseAddress are set before Bind so a restarted server
                        // can bind the same address again soon after a stop; failures to set them
                        // are ignored.
                        if (MainWindow.form1ref.server_started)
                        {
                            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        }
                    }
                    catch
                    {
                    }
                    listener.Bind(destination);
                    // Up to 80 connections may wait in the accept queue.
                    listener.Listen(80);
                    while (MainWindow.form1ref.server_started)
                    {
                        // Reset before each accept so WaitOne blocks until this accept completes.
                        allDone.Reset();
                        if (MainWindow.form1ref.server_started)
                        {
                            listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                        }
                        server_flag = 1;
                        allDone.WaitOne();
                        // After a stop the wait ends through the callback, and the listener is
                        // closed and the loop left.
                        if (!MainWindow.form1ref.server_started)
                        {
                            allDone.Reset();
                            listener.Close(0);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Bind and parse errors end the server thread with a message box shown from
                    // that thread.
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }

            /// <summary>
            /// Releases StartListening first, so the next accept is posted while this client is set
            /// up. After a stop it returns without calling EndAccept. Each accepted socket is
            /// recorded in handlers and starts its own receive chain with a fresh StateObject.
            /// </summary>
            public static void AcceptCallback(IAsyncResult ar)
            {
                allDone.Set();
                if (!MainWindow.form1ref.server_started)
                {
                    return;
                }
                Socket listen_socket = (Socket)ar.AsyncState;
                Socket handler = listen_socket.EndAccept(ar);
                StateObject state = new StateObject();
                state.workSocket = handler;
                // The remote address is kept for the grid's IP column; a missing endpoint gives an
                // empty string.
                state.RemoteIp = (handler.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
                lock (MainWindow.handlers)
                {
                    MainWindow.handlers.Add(handler);
                }
                if (MainWindow.form1ref.server_started)
                {
                    handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
                }
                if (!MainWindow.form1ref.server_started)
                {
                    try
                    {
                        listen_socket.Shutdown(SocketShutdown.Both);
                        listen_socket.Close();
                        handler.Shutdown(SocketShutdown.Both);
                        handler.Close();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Continues one client's receive chain. A zero-byte read (remote close), a stopped
            /// server, an exception, or more than 1,048,576 buffered characters without a complete
            /// object closes the client. Otherwise the bytes are decoded, every complete JSON
            /// object is processed with its errors ignored, and the next receive is posted.
            /// </summary>
            public static void ReadCallback(IAsyncResult ar)
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;
                try
                {
                    int bytesRead = handler.EndReceive(ar);
                    if (bytesRead <= 0 || !MainWindow.form1ref.server_started)
                    {
                        CloseClient(handler);
                        return;
                    }
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
                    // flush false keeps an incomplete multi-byte character in the decoder until
                    // the next read completes it.
                    int charCount = state.utf8Decoder.GetChars(state.buffer, 0, bytesRead, chars, 0, false);
                    state.sb.Append(chars, 0, charCount);
                    while (TryTakeJsonObject(state.sb, out string json))
                    {
                        try
                        {
                            ProcessJsonMessage(state, json);
                        }
                        catch (Newtonsoft.Json.JsonException)
                        {
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The size check comes after extraction, so only text that never forms an
                    // object can grow this large.
                    if (state.sb.Length > 1048576)
                    {
                        CloseClient(handler);
                        return;
                    }
                    if (MainWindow.form1ref.server_started)
                    {
                        handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
                    }
                    else
                    {
                        CloseClient(handler);
                    }
                }
                catch (Exception)
                {
                    CloseClient(handler);
                }
            }

            /// <summary>
            /// Removes and returns the first complete top-level JSON object in buffer. Leading
            /// whitespace and any text before the first '{' are discarded, and braces are counted
            /// outside strings, with backslash escapes honoured. It returns false and keeps the
            /// partial object when the closing brace has not arrived. Buffer xx {"a":"}"} { yields
            /// {"a":"}"} and leaves " {".
            /// </summary>
            internal static bool TryTakeJsonObject(StringBuilder buffer, out string json)
            {
                json = null;
                int leading = 0;
                // Whitespace between messages is dropped first so the next check sees the first
                // real character.
                while (leading < buffer.Length && char.IsWhiteSpace(buffer[leading]))
                {
                    leading++;
                }
                if (leading > 0)
                {
                    buffer.Remove(0, leading);
                }
                if (buffer.Length == 0)
                {
                    return false;
                }
                // Text outside objects, such as a plain-text line between messages, is dropped up
                // to the next '{'.
                if (buffer[0] != '{')
                {
                    int start = 0;
                    while (start < buffer.Length && buffer[start] != '{')
                    {
                        start++;
                    }
                    buffer.Remove(0, start);
                    if (buffer.Length == 0)
                    {
                        return false;
                    }
                }
                int depth = 0;
                bool inString = false;
                bool escaped = false;
                for (int i = 0; i < buffer.Length; i++)
                {
                    char c = buffer[i];
                    // Inside a string only the escape and the closing quote matter, so braces in
                    // values are not counted.
                    if (inString)
                    {
                        if (escaped)
                        {
                            escaped = false;
                        }
                        else if (c == '\\')
                        {
                            escaped = true;
                        }
                        else if (c == '"')
                        {
                            inString = false;
                        }
                    }
                    else if (c == '"')
                    {
                        inString = true;
                    }
                    else if (c == '{')
                    {
                        depth++;
                    }
                    else if (c == '}')
                    {
                        // depth returns to 0 only at the brace matching the first '{', since the
                        // buffer always starts with '{' here.
                        depth--;
                        if (depth == 0)
                        {
                            json = buffer.ToString(0, i + 1);
                            buffer.Remove(0, i + 1);
                            return true;
                        }
                    }
                }
                // Reaching the end without depth 0 means the object is incomplete; nothing is
                // removed.
                return false;
            }

            /// <summary>
            /// Handles one object from a server client. A hello with the expected protocol name and
            /// a device id binds the connection to that id. A realtime message is used only when it
            /// carries a device id and a parameters array and, once the connection is bound, only
            /// when it names the bound id; the first realtime id binds an unbound connection.
            /// Display is queued to the UI thread in multi-device mode with the client's IP.
            /// </summary>
            private static void ProcessJsonMessage(StateObject state, string json)
            {
                JObject message = JObject.Parse(json);
                string type = (string)message["type"];
                string deviceId = ((string)message["device_id"] ?? "").Trim();
                string remoteIp = state.RemoteIp;
                if (string.Equals(type, "hello", StringComparison.OrdinalIgnoreCase))
                {
                    // The protocol name must match exactly and case-sensitively; any other hello
                    // is ignored and leaves the connection unbound.
                    if ((string)message["protocol"] != "zaldatro-json-v1")
                    {
                        return;
                    }
                    if (deviceId.Length == 0)
                    {
                        return;
                    }
                    state.DeviceId = deviceId;
                    return;
                }
                if (!string.Equals(type, "realtime", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // A connection bound to device A drops messages for device B, so one socket cannot
                // feed rows for two devices.
                if (state.DeviceId != null && !string.Equals(state.DeviceId, deviceId, StringComparison.Ordinal))
                {
                    return;
                }
                if (state.DeviceId == null && deviceId.Length > 0)
                {
                    state.DeviceId = deviceId;
                }
                JArray parameters = message["parameters"] as JArray;
                if (string.IsNullOrWhiteSpace(deviceId) || parameters == null)
                {
                    return;
                }
                // Only ArgumentOutOfRangeException is caught here; other conversion errors reach
                // ReadCallback, which drops this message.
                DateTime timestamp = DateTime.Now;
                if (message["timestamp"] != null && message["timestamp"].Type != JTokenType.Null)
                {
                    try
                    {
                        timestamp = MainWindow.DecodeTcpLocalWallTime(message["timestamp"].Value<long>());
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                }
                // start_data is tested when the queued update runs, so messages that arrive after
                // a stop are not shown.
                MainWindow.form1ref.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (MainWindow.form1ref.start_data)
                    {
                        MainWindow.form1ref.DisplayTcpRealtime(message, timestamp, remoteIp, true);
                    }
                }));
            }

            /// <summary>
            /// Removes the socket from handlers under its lock, then shuts it down and closes it.
            /// Each step's failure is ignored so the later steps still run, for example when
            /// Shutdown meets a connection the peer already reset.
            /// </summary>
            private static void CloseClient(Socket handler)
            {
                try
                {
                    lock (MainWindow.handlers)
                    {
                        MainWindow.handlers.Remove(handler);
                    }
                }
                catch
                {
                }
                try
                {
                    handler.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                try
                {
                    handler.Close();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Sends data as ASCII without blocking; characters outside ASCII are replaced by '?'.
            /// </summary>
            public static void Send(Socket handler, string data)
            {
                byte[] byteData = Encoding.ASCII.GetBytes(data);
                handler.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), handler);
            }

            /// <summary>
            /// Completes the send; errors such as a connection already closed are ignored.
            /// </summary>
            private static void SendCallback(IAsyncResult ar)
            {
                try
                {
                    ((Socket)ar.AsyncState).EndSend(ar);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
