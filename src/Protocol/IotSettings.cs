/*
 * Holds a device's IoT network settings and converts them to and from a TLV byte stream. Each
 * entry is a one-byte type, a two-byte little-endian length and the value bytes. Encode writes its
 * fields in a fixed order, adds the Wi-Fi password only on request, and rejects strings over
 * per-field byte limits and addresses that are not four bytes. Decode accepts entries in any order
 * and fills a new IotSettings from the types it knows. It checks fixed lengths and steps over
 * other types by their length. Any field missing from the payload keeps its default.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace torbedex.Protocol
{
    public sealed class IotSettings
    {
        public byte SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Has no initializer, so it is null until set. Encode writes null as an empty entry.
        /// </summary>
        public string DeviceId { get; set; }
        public IotWifiMode WifiMode { get; set; }
        public IotConnectionMode ConnectionMode { get; set; }
        public IotIpMode IpMode { get; set; }
        public bool KeepAlive { get; set; }
        public bool KeepSynced { get; set; }
        public uint SendIntervalSeconds { get; set; }
        public short UtcOffsetMinutes { get; set; }
        public string Ssid { get; set; } = "";
        public string WifiPassword { get; set; } = "";
        /// <summary>
        /// Each address defaults to four zero bytes, which passes PutIpv4's length check.
        /// </summary>
        public byte[] StaticIp { get; set; } = new byte[4];
        public byte[] Subnet { get; set; } = new byte[4];
        public byte[] Gateway { get; set; } = new byte[4];
        public byte[] Dns { get; set; } = new byte[4];
        public string RemoteHost { get; set; } = "";
        public ushort RemotePort { get; set; }
    }

    public static class IotSettingsCodec
    {
        /// <summary>
        /// These are the type bytes of the TLV entries. The password type 0x20 stands apart from
        /// the 0x01 to 0x10 run.
        /// </summary>
        private const byte TlvSchema = 0x01;
        private const byte TlvDeviceId = 0x02;
        private const byte TlvWifiMode = 0x03;
        private const byte TlvConnectionMode = 0x04;
        private const byte TlvIpMode = 0x05;
        private const byte TlvKeepAlive = 0x06;
        private const byte TlvSendInterval = 0x07;
        private const byte TlvSsid = 0x08;
        private const byte TlvStaticIp = 0x09;
        private const byte TlvSubnet = 0x0A;
        private const byte TlvGateway = 0x0B;
        private const byte TlvDns = 0x0C;
        private const byte TlvRemoteHost = 0x0D;
        private const byte TlvRemotePort = 0x0E;
        private const byte TlvStorageSync = 0x0F;
        private const byte TlvUtcOffsetMinutes = 0x10;
        private const byte TlvWifiPassword = 0x20;

        /// <summary>
        /// Entries are written in the order below, with the password last and only when
        /// includePassword is true. Decode has no case for the password type, so a password entry
        /// is stepped over on read and WifiPassword stays empty.
        /// </summary>
        public static byte[] Encode(IotSettings settings, bool includePassword)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            List<byte> payload = new List<byte>(256);

            PutU8(payload, TlvSchema, settings.SchemaVersion);
            // Limits count UTF-8 bytes, not characters. Seven characters that take three bytes
            // each make 21 bytes and exceed the 20-byte DeviceId limit.
            PutString(payload, TlvDeviceId, settings.DeviceId, 20);
            PutU8(payload, TlvWifiMode, (byte)settings.WifiMode);
            PutU8(payload, TlvConnectionMode, (byte)settings.ConnectionMode);
            PutU8(payload, TlvIpMode, (byte)settings.IpMode);
            PutU8(payload, TlvKeepAlive, settings.KeepAlive ? (byte)1 : (byte)0);
            PutU8(payload, TlvStorageSync, settings.KeepSynced ? (byte)1 : (byte)0);
            PutU32(payload, TlvSendInterval, settings.SendIntervalSeconds);
            // Written as a 16-bit two's-complement value. Example: -540 becomes 0xFDE4, written E4
            // FD.
            PutI16(payload, TlvUtcOffsetMinutes, settings.UtcOffsetMinutes);
            PutString(payload, TlvSsid, settings.Ssid, 32);
            PutIpv4(payload, TlvStaticIp, settings.StaticIp);
            PutIpv4(payload, TlvSubnet, settings.Subnet);
            PutIpv4(payload, TlvGateway, settings.Gateway);
            PutIpv4(payload, TlvDns, settings.Dns);
            PutString(payload, TlvRemoteHost, settings.RemoteHost, 96);
            PutU16(payload, TlvRemotePort, settings.RemotePort);

            if (includePassword)
            {
                PutString(payload, TlvWifiPassword, settings.WifiPassword, 64);
            }

            return payload.ToArray();
        }

        /// <summary>
        /// Reinterprets the signed value as 16 unsigned bits and returns the low byte, then the
        /// high byte.
        /// </summary>
        private static Byte[] GetInt16Le(Int16 value)
        {
            UInt16 bits = unchecked((UInt16)value);

            return new Byte[]
            {
                (Byte)(bits & 0xFF),
                (Byte)((bits >> 8) & 0xFF)
            };
        }
        public static IotSettings Decode(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            IotSettings result = new IotSettings();
            int position = 0;
            // The loop must end exactly at the payload's end. A leftover of one or two bytes
            // cannot form a header and throws.
            while (position < payload.Length)
            {
                if (payload.Length - position < 3)
                {
                    throw new FormatException("Incomplete IoT TLV header.");
                }

                byte type = payload[position++];
                // Little-endian length of up to 65535. Example: 04 00 gives 4.
                int length = payload[position++] | (payload[position++] << 8);
                if (payload.Length - position < length)
                {
                    throw new FormatException("IoT TLV exceeds payload.");
                }

                // Unmatched types, including the password type, fall through. String entries
                // accept any length, including zero.
                switch (type)
                {
                    case TlvSchema:
                        RequireLength(length, 1);
                        result.SchemaVersion = payload[position];
                        break;
                    case TlvDeviceId:
                        result.DeviceId = ReadString(payload, position, length);
                        break;
                    case TlvWifiMode:
                        RequireLength(length, 1);
                        result.WifiMode = (IotWifiMode)payload[position];
                        break;
                    case TlvConnectionMode:
                        RequireLength(length, 1);
                        result.ConnectionMode = (IotConnectionMode)payload[position];
                        break;
                    case TlvIpMode:
                        RequireLength(length, 1);
                        result.IpMode = (IotIpMode)payload[position];
                        break;
                    case TlvKeepAlive:
                        RequireLength(length, 1);
                        result.KeepAlive = payload[position] != 0;
                        break;
                    case TlvStorageSync:
                        RequireLength(length, 1);
                        result.KeepSynced = payload[position] != 0;
                        break;
                    case TlvSendInterval:
                        RequireLength(length, 4);
                        result.SendIntervalSeconds = ReadU32(payload, position);
                        break;
                    case TlvUtcOffsetMinutes:
                    {
                        RequireLength(length, 2);

                        // Rebuilds the two bytes and reinterprets them as signed. Example: E4 FD
                        // gives 0xFDE4, which is -540.
                        UInt16 bits =
                            (UInt16)(payload[position]
                            | (payload[position + 1] << 8));

                        result.UtcOffsetMinutes = unchecked((Int16)bits);
                        break;
                    }
                    case TlvSsid:
                        result.Ssid = ReadString(payload, position, length);
                        break;
                    case TlvStaticIp:
                        result.StaticIp = ReadIpv4(payload, position, length);
                        break;
                    case TlvSubnet:
                        result.Subnet = ReadIpv4(payload, position, length);
                        break;
                    case TlvGateway:
                        result.Gateway = ReadIpv4(payload, position, length);
                        break;
                    case TlvDns:
                        result.Dns = ReadIpv4(payload, position, length);
                        break;
                    case TlvRemoteHost:
                        result.RemoteHost = ReadString(payload, position, length);
                        break;
                    case TlvRemotePort:
                        RequireLength(length, 2);
                        result.RemotePort = ReadU16(payload, position);
                        break;
                }
                // Advances past the value whether or not the type was recognised. This is how
                // unmatched types are skipped.
                position += length;
            }
            return result;
        }

        /// <summary>
        /// A null value becomes a zero-length entry. The length field holds the low 16 bits of the
        /// value's length.
        /// </summary>
        private static void Put(List<byte> payload, byte type, byte[] value)
        {
            value = value ?? Array.Empty<byte>();
            payload.Add(type);
            payload.Add((byte)value.Length);
            payload.Add((byte)(value.Length >> 8));
            payload.AddRange(value);
        }

        private static void PutU8(List<byte> payload, byte type, byte value)
        {
            Put(payload, type, new[] { value });
        }

        private static void PutU16(List<byte> payload, byte type, ushort value)
        {
            Put(payload, type, new[] { (byte)value, (byte)(value >> 8) });
        }

        private static void PutU32(List<byte> payload, byte type, uint value)
        {
            Put(payload, type, new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) });
        }

        private static void PutI16(List<byte> payload, byte type, short value)
        {
            Put(payload, type, GetInt16Le(value));
        }

        /// <summary>
        /// A null string is written as an empty entry. An over-long one throws ArgumentException
        /// naming the type in hex.
        /// </summary>
        private static void PutString(List<byte> payload, byte type, string value, int maximumBytes)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > maximumBytes)
            {
                throw new ArgumentException(string.Format("IoT field 0x{0:X2} exceeds {1} bytes.", type, maximumBytes));
            }
            Put(payload, type, bytes);
        }

        /// <summary>
        /// Null, or any length other than four, throws instead of writing the entry.
        /// </summary>
        private static void PutIpv4(List<byte> payload, byte type, byte[] address)
        {
            if (address == null || address.Length != 4)
            {
                throw new ArgumentException(string.Format("IPv4 field 0x{0:X2} must contain four bytes.", type));
            }
            Put(payload, type, address);
        }

        /// <summary>
        /// An address entry must be exactly four bytes. Anything else throws FormatException.
        /// </summary>
        private static byte[] ReadIpv4(byte[] buffer, int position, int length)
        {
            RequireLength(length, 4);
            return new[] { buffer[position], buffer[position + 1], buffer[position + 2], buffer[position + 3] };
        }

        /// <summary>
        /// On read, no byte limit is applied.
        /// </summary>
        private static string ReadString(byte[] buffer, int position, int length)
        {
            return Encoding.UTF8.GetString(buffer, position, length);
        }

        private static ushort ReadU16(byte[] buffer, int position)
        {
            // Low byte first, so bytes 90 1F give 0x1F90.
            return (ushort)(buffer[position] | (buffer[position + 1] << 8));
        }

        private static uint ReadU32(byte[] buffer, int position)
        {
            // Low byte first, matching the order PutU32 writes.
            return (uint)(buffer[position] | (buffer[position + 1] << 8) | (buffer[position + 2] << 16) | (buffer[position + 3] << 24));
        }

        private static void RequireLength(int actual, int expected)
        {
            if (actual != expected)
            {
                throw new FormatException(string.Format("Expected IoT TLV length {0}, got {1}.", expected, actual));
            }
        }
    }
}
