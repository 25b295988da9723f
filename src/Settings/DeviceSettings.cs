/*
 * Plain settings objects that DeviceSettingsCodec writes and reads field by field. The property
 * types fix the field widths: ushort takes 2 bytes, uint and float 4, byte and bool 1.
 */
using System.Collections.Generic;

namespace torbedex.Settings
{
    /// <summary>
    /// Only the zero value has a name. DeviceParameterSettings keeps these as plain bytes, so other
    /// values such as 1 pass through unchanged.
    /// </summary>
    public enum SensorSource : byte
    {
        BuiltIn = 0
    }

    public enum ExternalSensorType : byte
    {
        None = 0
    }

    /// <summary>
    /// Local wall-clock time as the device keeps it. All fields zero means the clock was never set.
    /// </summary>
    public class DeviceDateTime
    {
        public ushort Year { get; set; }
        public byte Month { get; set; }
        public byte Day { get; set; }
        public byte Hour { get; set; }
        public byte Minute { get; set; }
        public byte Second { get; set; }
    }

    public class DeviceParameterSettings
    {
        public byte Number { get; set; }
        public string Name { get; set; }
        public byte SensorSource { get; set; }
        public byte ExternalSensorType { get; set; }
        public float SignalMin { get; set; }
        public float SignalMax { get; set; }
        public float ValueMin { get; set; }
        public float ValueMax { get; set; }
        public bool ExternalEnabled { get; set; }
        public string Unit { get; set; }
        public float NormalMin { get; set; }
        public float NormalMax { get; set; }
        public float AlarmWindow { get; set; }
        public bool AlarmEnabled { get; set; }
        public float Offset { get; set; }
        public ushort CloudStreamId { get; set; }
    }

    public class DeviceSettings
    {
        /// <summary>
        /// Defaults to 1, the only version Decode accepts, so a newly built object encodes to bytes
        /// Decode can read.
        /// </summary>
        public byte SchemaVersion { get; set; } = 1;
        public ushort DeviceModel { get; set; }
        public ushort ConfigRevision { get; set; }
        public string DeviceId { get; set; }
        public DeviceDateTime DateTime { get; set; }
        public uint SamplingPeriodMs { get; set; }
        public uint LoggingPeriodMs { get; set; }
        /// <summary>
        /// Written as one byte, so at most 255; Encode refuses it when it differs from
        /// Parameters.Count.
        /// </summary>
        public byte ParameterCount { get; set; }
        public List<DeviceParameterSettings> Parameters { get; set; }
    }
}
