/*
 * Converts the settings block, the device-info block and the 7-byte time block to and from byte
 * arrays. Each encoder writes fields with BinaryWriter in a fixed order, and the matching decoder
 * reads them back in that same order. The layout carries no field tags, so both sides must change
 * together. The string and time helpers are shared: the settings block embeds the time block, and
 * device info reads its name with ReadString. The decoders turn a premature end of input into a
 * FormatException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using torbedex.Protocol;

namespace torbedex.Settings
{
    /// <summary>
    /// The common settings block: schema version, model, config revision, device id, device time,
    /// both periods, then the parameters. Numbers are little-endian, floats are IEEE singles, and
    /// a string is a length byte followed by that many UTF-8 bytes.
    /// </summary>
    public static class DeviceSettingsCodec
    {
        /// <summary>
        /// Encode writes SchemaVersion as given, without checking it against this value.
        /// </summary>
        private const byte SupportedSchemaVersion = 1;

        /// <summary>
        /// A string over its byte limit, or a parameter list whose length is not ParameterCount,
        /// throws ArgumentException.
        /// </summary>
        public static byte[] Encode(DeviceSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Null Parameters counts as an empty list, so it passes only with ParameterCount 0.
            List<DeviceParameterSettings> parameters = settings.Parameters ?? new List<DeviceParameterSettings>();
            if (parameters.Count != settings.ParameterCount)
            {
                throw new ArgumentException("The parameter list does not hold ParameterCount entries.");
            }

            // BinaryWriter is little-endian on every platform and writes a bool as a single 0 or 1
            // byte.
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The header is 5 bytes, then the id string (1 + its byte length), 7 for the time,
                // 8 for the periods and 1 for the count. An id of 3 bytes gives 25 bytes before
                // the parameters.
                writer.Write(settings.SchemaVersion);
                writer.Write(settings.DeviceModel);
                writer.Write(settings.ConfigRevision);
                WriteString(writer, settings.DeviceId, 20, "Device id");
                DeviceTimeCodec.Write(writer, settings.DateTime);
                writer.Write(settings.SamplingPeriodMs);
                writer.Write(settings.LoggingPeriodMs);
                writer.Write(settings.ParameterCount);

                // Each parameter takes 41 fixed bytes plus the name and unit bytes: an 11-byte
                // name and a 1-byte unit give 53. A string that is too long throws partway
                // through, and nothing is returned.
                foreach (DeviceParameterSettings parameter in parameters)
                {
                    writer.Write(parameter.Number);
                    WriteString(writer, parameter.Name, 32, "Parameter name");
                    writer.Write(parameter.SensorSource);
                    writer.Write(parameter.ExternalSensorType);
                    writer.Write(parameter.SignalMin);
                    writer.Write(parameter.SignalMax);
                    writer.Write(parameter.ValueMin);
                    writer.Write(parameter.ValueMax);
                    writer.Write(parameter.ExternalEnabled);
                    WriteString(writer, parameter.Unit, 16, "Unit");
                    writer.Write(parameter.NormalMin);
                    writer.Write(parameter.NormalMax);
                    writer.Write(parameter.AlarmWindow);
                    writer.Write(parameter.AlarmEnabled);
                    writer.Write(parameter.Offset);
                    writer.Write(parameter.CloudStreamId);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Another schema version, a short payload and bytes left over throw FormatException.
        /// </summary>
        public static DeviceSettings Decode(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            // Only EndOfStreamException is caught; the version and trailing-byte FormatExceptions
            // pass out unchanged.
            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(payload)))
                {
                    DeviceSettings settings = new DeviceSettings();
                    // The version is checked before anything else is read, so a block in another
                    // layout is not misread.
                    settings.SchemaVersion = reader.ReadByte();
                    if (settings.SchemaVersion != SupportedSchemaVersion)
                    {
                        throw new FormatException("Unsupported settings schema version: " + settings.SchemaVersion + ".");
                    }

                    settings.DeviceModel = reader.ReadUInt16();
                    settings.ConfigRevision = reader.ReadUInt16();
                    settings.DeviceId = ReadString(reader);
                    settings.DateTime = DeviceTimeCodec.Read(reader);
                    settings.SamplingPeriodMs = reader.ReadUInt32();
                    settings.LoggingPeriodMs = reader.ReadUInt32();
                    settings.ParameterCount = reader.ReadByte();
                    settings.Parameters = new List<DeviceParameterSettings>(settings.ParameterCount);

                    for (int i = 0; i < settings.ParameterCount; i++)
                    {
                        DeviceParameterSettings parameter = new DeviceParameterSettings();
                        parameter.Number = reader.ReadByte();
                        parameter.Name = ReadString(reader);
                        parameter.SensorSource = reader.ReadByte();
                        parameter.ExternalSensorType = reader.ReadByte();
                        parameter.SignalMin = reader.ReadSingle();
                        parameter.SignalMax = reader.ReadSingle();
                        parameter.ValueMin = reader.ReadSingle();
                        parameter.ValueMax = reader.ReadSingle();
                        parameter.ExternalEnabled = reader.ReadBoolean();
                        parameter.Unit = ReadString(reader);
                        parameter.NormalMin = reader.ReadSingle();
                        parameter.NormalMax = reader.ReadSingle();
                        parameter.AlarmWindow = reader.ReadSingle();
                        parameter.AlarmEnabled = reader.ReadBoolean();
                        parameter.Offset = reader.ReadSingle();
                        parameter.CloudStreamId = reader.ReadUInt16();
                        settings.Parameters.Add(parameter);
                    }

                    // The payload must be used exactly, so a single extra byte is refused.
                    if (reader.BaseStream.Position != payload.Length)
                    {
                        throw new FormatException("Unexpected bytes after the settings.");
                    }

                    return settings;
                }
            }
            catch (EndOfStreamException)
            {
                throw new FormatException("Settings payload is too short.");
            }
        }

        /// <summary>
        /// The limit counts UTF-8 bytes, not characters: a 20-byte id holds 20 ASCII characters but
        /// only 10 two-byte ones. Null is written as length 0 and so decodes as an empty string.
        /// Callers keep maximumBytes under 256 so the length fits its one byte.
        /// </summary>
        internal static void WriteString(BinaryWriter writer, string value, int maximumBytes, string fieldName)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > maximumBytes)
            {
                throw new ArgumentException(fieldName + " exceeds " + maximumBytes + " bytes.");
            }
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// No byte limit is applied on reading; any length up to 255 is accepted. ReadBytes returns
        /// a short array at the end of the stream instead of throwing, so the length check raises
        /// EndOfStreamException itself. Invalid UTF-8 turns into replacement characters rather than
        /// an error.
        /// </summary>
        internal static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadByte();
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Device info: version (1), capabilities (u32), product name.
    /// </summary>
    public static class DeviceInfoCodec
    {
        public static DeviceInfo Decode(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            try
            {
                // Unlike the settings decoder, bytes left after the product name are ignored.
                using (BinaryReader reader = new BinaryReader(new MemoryStream(payload)))
                {
                    byte version = reader.ReadByte();
                    if (version != 1)
                    {
                        throw new FormatException("Unsupported device info version: " + version + ".");
                    }

                    DeviceInfo info = new DeviceInfo();
                    // The cast keeps capability bits that have no name.
                    info.Capabilities = (DeviceCapabilities)reader.ReadUInt32();
                    info.ProductName = DeviceSettingsCodec.ReadString(reader);
                    return info;
                }
            }
            catch (EndOfStreamException)
            {
                throw new FormatException("Device info payload is too short.");
            }
        }
    }

    /// <summary>
    /// The 7-byte time block: year (u16), month, day, hour, minute, second, local wall-clock time.
    /// </summary>
    public static class DeviceTimeCodec
    {
        /// <summary>
        /// Fields are taken as they stand, whatever the DateTime's Kind, so pass local time;
        /// milliseconds are dropped.
        /// </summary>
        public static byte[] Encode(DateTime localTime)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                Write(writer, new DeviceDateTime
                {
                    Year = (ushort)localTime.Year,
                    Month = (byte)localTime.Month,
                    Day = (byte)localTime.Day,
                    Hour = (byte)localTime.Hour,
                    Minute = (byte)localTime.Minute,
                    Second = (byte)localTime.Second
                });
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static DeviceDateTime Decode(byte[] payload)
        {
            // The length is checked up front, so Read cannot run short.
            if (payload == null || payload.Length != 7)
            {
                throw new FormatException("A device time block is 7 bytes.");
            }
            return Read(new BinaryReader(new MemoryStream(payload)));
        }

        internal static void Write(BinaryWriter writer, DeviceDateTime value)
        {
            // A null time writes seven zero bytes.
            value = value ?? new DeviceDateTime();
            writer.Write(value.Year);
            writer.Write(value.Month);
            writer.Write(value.Day);
            writer.Write(value.Hour);
            writer.Write(value.Minute);
            writer.Write(value.Second);
        }

        /// <summary>
        /// No range check is done, so month 13 or day 0 decode as they are. Object initializers run
        /// in written order, so the year is read first.
        /// </summary>
        internal static DeviceDateTime Read(BinaryReader reader)
        {
            return new DeviceDateTime
            {
                Year = reader.ReadUInt16(),
                Month = reader.ReadByte(),
                Day = reader.ReadByte(),
                Hour = reader.ReadByte(),
                Minute = reader.ReadByte(),
                Second = reader.ReadByte()
            };
        }
    }
}
