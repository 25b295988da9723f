/*
 * Holds one parameter's settings as a plain row of properties. Two read-only properties derive
 * display text from IsExternal: one labels the source, and the other shows the external sensor
 * type only for external rows.
 */
namespace torbedex
{
    public class ParameterGridItem
    {
        public byte Number { get; set; }
        public string Name { get; set; }
        public byte SensorSource { get; set; }
        public byte ExternalSensorType { get; set; }
        public double SignalMin { get; set; }
        public double SignalMax { get; set; }
        public double ValueMin { get; set; }
        public double ValueMax { get; set; }
        public string Unit { get; set; }
        public double AlarmMin { get; set; }
        public double AlarmMax { get; set; }
        public double AlarmWindow { get; set; }
        public bool AlarmEnabled { get; set; }
        public ushort CloudStreamId { get; set; }
        public double Offset { get; set; }
        public bool ExternalEnabled { get; set; }
        public bool IsExternal { get; set; }

        public string SourceText
        {
            get { return IsExternal ? "External" : "Embedded"; }
        }

        public string ExternalSensorText
        {
            // An embedded row shows a dash even if ExternalSensorType holds a nonzero byte.
            get { return IsExternal ? ExternalSensorType.ToString() : "-"; }
        }
    }
}
