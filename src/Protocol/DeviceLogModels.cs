/*
 * Defines the decoded form of a device log batch and the codec that builds read requests and
 * parses batch replies. EncodeReadRequest produces five bytes: the start index, little-endian,
 * then the maximum record count. DecodeBatch reads an 11-byte header with version, parameter
 * count, start index, total records and record count. It requires the payload length to match the
 * declared records exactly. It then reads each record as a timestamp, one float per parameter and
 * one status byte per parameter. Multi-byte values are little-endian whatever the host byte order.
 */
using System;
using System.Collections.Generic;

namespace torbedex.Protocol
{
    /// <summary>
    /// One parameter's reading inside a record. Number is its 1-based position in the record, and
    /// Status is the raw status byte cast to DeviceLogStatus.
    /// </summary>
    public class DeviceLogParameterValue
    {
        public byte Number { get; set; }

        public DeviceLogStatus Status { get; set; }

        public float Value { get; set; }
    }

    /// <summary>
    /// Timestamp is the raw 32-bit value from the payload. Parameters holds one entry per parameter
    /// in the batch, in payload order.
    /// </summary>
    public class DeviceLogRecord
    {
        public uint Timestamp { get; set; }

        public List<DeviceLogParameterValue> Parameters { get; set; }
    }

    /// <summary>
    /// StartIndex is the index of the first record in this batch. TotalRecords is the device's
    /// record total in this reply, which DownloadAllAsync uses as its snapshot and to detect a
    /// shrinking log.
    /// </summary>
    public class DeviceLogBatch
    {
        public byte Version { get; set; }

        public uint StartIndex { get; set; }

        public byte ParameterCount { get; set; }

        public uint TotalRecords { get; set; }

        public List<DeviceLogRecord> Records { get; set; }
    }

    public static class DeviceLogCodec
    {
        /// <summary>
        /// Only this version is accepted. Any other version byte throws FormatException.
        /// </summary>
        private const byte SupportedVersion = 1;

        /// <summary>
        /// Example: a start index of 0x00000102 with 16 records encodes as 02 01 00 00 10. A zero
        /// count throws.
        /// </summary>
        public static byte[] EncodeReadRequest(uint startIndex, byte maxRecords)
        {
            if (maxRecords == 0)
            {
                throw new ArgumentOutOfRangeException("maxRecords");
            }

            byte[] payload = new byte[5];
            WriteUInt32LE(payload, 0, startIndex);
            payload[4] = maxRecords;

            return payload;
        }

        public static DeviceLogBatch DecodeBatch(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                throw new FormatException("Log batch payload is empty.");
            }

            int position = 0;

            // A payload that begins 00 01 has its leading 00 skipped, so the 01 is read as the
            // version. Any other first byte is taken as the version itself.
            if (payload.Length >= 2 && payload[0] == 0x00 && payload[1] == 0x01)
            {
                position++;
            }

            // ヘッダ固定長は11バイト。後続のRecordCount>0検査前に参照するため、
            // ここで最小長を保証する。
            if (payload.Length - position < 11)
            {
                throw new FormatException("Log batch payload is too short.");
            }

            byte version = payload[position++];

            if (version != SupportedVersion)
            {
                throw new FormatException("Unsupported log payload version: " + version.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
            }

            byte parameterCount = payload[position++];

            if (parameterCount == 0)
            {
                throw new FormatException("Invalid parameter count.");
            }

            uint startIndex = ReadUInt32LE(payload, ref position);
            uint totalRecords = ReadUInt32LE(payload, ref position);

            byte recordCount = payload[position++];

            // Each record is a 4-byte timestamp, 4 bytes per float and 1 status byte per
            // parameter. Example: 3 parameters give 4 + 12 + 3 = 19 bytes, so 2 records after the
            // 11-byte header make 49 bytes. With the skipped prefix byte it is 50.
            int recordSize = 4 + (parameterCount * 4) + parameterCount;
            int expectedPayloadEnd = position + (recordCount * recordSize);

            // Missing and trailing bytes are both rejected here, before any record is parsed. The
            // message lists the numbers needed to see which side disagrees.
            if (expectedPayloadEnd != payload.Length)
            {
                throw new FormatException(
                    "Invalid log payload length. " +
                    "Payload=" + payload.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    "HeaderEnd=" + position.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    "ParameterCount=" + parameterCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    "RecordCount=" + recordCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    "RecordSize=" + recordSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    "ExpectedEnd=" + expectedPayloadEnd.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
            }

            DeviceLogBatch batch = new DeviceLogBatch();
            batch.Version = version;
            batch.ParameterCount = parameterCount;
            batch.StartIndex = startIndex;
            batch.TotalRecords = totalRecords;
            batch.Records = new List<DeviceLogRecord>(recordCount);

            for (int recordIndex = 0; recordIndex < recordCount; recordIndex++)
            {
                EnsureRemaining(payload, position, recordSize);

                uint timestamp = ReadUInt32LE(payload, ref position);

                float[] values = new float[parameterCount];
                for (int i = 0; i < parameterCount; i++)
                {
                    values[i] = ReadFloat32LE(payload, ref position);
                }

                // Within a record all values come before all statuses, so both are buffered before
                // being paired by position.
                byte[] statuses = new byte[parameterCount];
                for (int i = 0; i < parameterCount; i++)
                {
                    statuses[i] = payload[position++];
                }

                DeviceLogRecord record = new DeviceLogRecord();
                record.Timestamp = timestamp;
                record.Parameters = new List<DeviceLogParameterValue>(parameterCount);

                for (int i = 0; i < parameterCount; i++)
                {
                    DeviceLogParameterValue parameter = new DeviceLogParameterValue();
                    // Numbers start at 1, so the first float in the record is parameter 1.
                    parameter.Number = (byte)(i + 1);
                    parameter.Status = (DeviceLogStatus)statuses[i];
                    parameter.Value = values[i];

                    record.Parameters.Add(parameter);
                }

                batch.Records.Add(record);
            }

            if (position != payload.Length)
            {
                throw new FormatException(
                    "Unexpected bytes after log records. " +
                    "Position=" + position.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    "PayloadLength=" + payload.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    "Remaining=" + (payload.Length - position).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
            }

            return batch;
        }

        /// <summary>
        /// Throws when fewer than required bytes remain after position, or when position is
        /// negative.
        /// </summary>
        private static void EnsureRemaining(byte[] data, int position, int required)
        {
            if (position < 0 || data.Length - position < required)
            {
                throw new FormatException("Unexpected end of log payload.");
            }
        }

        private static float ReadFloat32LE(byte[] data, ref int position)
        {
            EnsureRemaining(data, position, 4);

            byte[] bytes = new byte[4];
            bytes[0] = data[position];
            bytes[1] = data[position + 1];
            bytes[2] = data[position + 2];
            bytes[3] = data[position + 3];

            position += 4;

            // BitConverter reads in host byte order, so the little-endian bytes are reversed on
            // big-endian hosts.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return BitConverter.ToSingle(bytes, 0);
        }

        private static uint ReadUInt32LE(byte[] data, ref int position)
        {
            EnsureRemaining(data, position, 4);

            // Least significant byte first. The shift of byte 3 can set the int's sign bit, and
            // the unchecked cast restores the unsigned value. Example: 00 00 00 80 gives
            // int.MinValue, which casts to 0x80000000.
            int value =
                data[position] |
                data[position + 1] << 8 |
                data[position + 2] << 16 |
                data[position + 3] << 24;

            position += 4;

            return unchecked((uint)value);
        }

        /// <summary>
        /// Writes the least significant byte first without bounds checks, so the caller must leave
        /// four bytes free from position.
        /// </summary>
        private static void WriteUInt32LE(byte[] data, int position, uint value)
        {
            data[position] = (byte)(value);
            data[position + 1] = (byte)(value >> 8);
            data[position + 2] = (byte)(value >> 16);
            data[position + 3] = (byte)(value >> 24);
        }
    }
}
