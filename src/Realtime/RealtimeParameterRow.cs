/*
 * One parameter's real-time values as display strings for a bound grid. SignalValue, Value, Status
 * and Time raise PropertyChanged with their own name on every set. Number, Parameter, Unit and
 * IsExternal raise nothing, so changing them after binding does not refresh the cell.
 */
using System.ComponentModel;

namespace torbedex.Realtime
{
    /// <summary>
    /// One row of the USB real-time grid. The members that UsbRealtimeController.ApplyPacket
    /// changes raise PropertyChanged, so the bound grid shows each new packet.
    /// </summary>
    public class RealtimeParameterRow : INotifyPropertyChanged
    {
        private string _signalValue;
        private string _value;
        private string _status;
        private string _time;

        public event PropertyChangedEventHandler PropertyChanged;

        public byte Number { get; set; }
        public string Parameter { get; set; }
        public string Unit { get; set; }
        public bool IsExternal { get; set; }

        public string SignalValue
        {
            get { return _signalValue; }
            // Raises on every assignment, even of an equal string, so each packet refreshes the
            // cell.
            set { _signalValue = value; OnPropertyChanged("SignalValue"); }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged("Value"); }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; OnPropertyChanged("Status"); }
        }

        public string Time
        {
            get { return _time; }
            set { _time = value; OnPropertyChanged("Time"); }
        }

        /// <summary>
        /// The event is raised on whatever thread sets the property; the handler is copied first so
        /// an unsubscribe can't null it between check and call.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
