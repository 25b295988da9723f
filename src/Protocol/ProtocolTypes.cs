/*
 * Defines the protocol's byte codes and the plain objects that the client and the codecs pass
 * around. The explicit enum values are the bytes that go on the wire, so renumbering one changes
 * what the device receives. ProtocolResponse extends ProtocolFrame with the result byte, and
 * DeviceInfo gives the decoded capability bits as a property.
 */
using System;

namespace torbedex.Protocol
{
    /// <summary>
    /// Each value is the command byte of a frame; the commands are grouped by their high nibble.
    /// </summary>
    public enum ProtocolCommand : byte
    {
        GetDeviceInfo = 0x01,
        GetCommonSettings = 0x10,
        SetCommonSettings = 0x11,
        GetIotSettings = 0x12,
        SetIotSettings = 0x13,
        SetDeviceTime = 0x14,
        ResetBatteryUsage = 0x15,
        ReadLogBatch = 0x20,
        ClearLog = 0x21,
        RealtimeStart = 0x30,
        RealtimeStop = 0x31,
        RealtimeValues = 0x32,
        SetCalibration = 0x40,
        DeleteCalibration = 0x41
    }

    /// <summary>
    /// The first byte of every response payload; any value other than Success makes
    /// SendRequestAsync throw.
    /// </summary>
    public enum ProtocolResult : byte
    {
        Success = 0x00,
        UnknownCommand = 0x01,
        InvalidPayload = 0x02,
        Failed = 0x03
    }

    public enum ProtocolFrameKind : byte
    {
        Request = 0x01,
        Response = 0x02,
        Event = 0x03
    }

    public enum DeviceLogStatus : byte
    {
        Normal = 0,
        OverRange = 1,
        UnderRange = 2,
        Invalid = 3
    }

    /// <summary>
    /// The IoT enums are numbered in the order of the window's combo items, because
    /// IotSettingsCodec casts them to and from a byte.
    /// </summary>
    public enum IotWifiMode : byte
    {
        /// <summary>
        /// Implicit numbering: Station is 0, AccessPoint 1, Disabled 2. Inserting a member shifts
        /// every later byte.
        /// </summary>
        Station,
        AccessPoint,
        Disabled
    }

    public enum IotConnectionMode : byte
    {
        /// <summary>
        /// TcpServer is 0 through CloudTCP at 5; new members belong at the end.
        /// </summary>
        TcpServer,
        TcpClient,
        Cloud,
        Modbus,
        CloudModbus,
        CloudTCP
    }

    public enum IotIpMode : byte
    {
        Static,
        Dhcp
    }

    /// <summary>
    /// Single bits that can be combined. The cast from the decoded u32 keeps bits that have no name
    /// here.
    /// </summary>
    [Flags]
    public enum DeviceCapabilities : uint
    {
        Wifi = 1,
        IotSettings = 2
    }

    public class DeviceInfo
    {
        public string ProductName { get; set; }

        public DeviceCapabilities Capabilities { get; set; }

        /// <summary>
        /// Tests only bit 2, whatever Wifi holds: capabilities 3 give true, 1 give false.
        /// </summary>
        public bool SupportsIotSettings
        {
            get { return (Capabilities & DeviceCapabilities.IotSettings) != 0; }
        }
    }

    public class ProtocolFrame
    {
        public ProtocolCommand Command { get; set; }

        public byte[] Payload { get; set; }
    }

    /// <summary>
    /// Payload is the response data without its leading result byte.
    /// </summary>
    public class ProtocolResponse : ProtocolFrame
    {
        public ProtocolResult Result { get; set; }
    }
}
