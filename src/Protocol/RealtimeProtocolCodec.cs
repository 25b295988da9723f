/*
 * Turns a RealtimeValues event payload into a list of samples. It checks the version byte and that
 * the length matches the sample count exactly before reading any sample, then reads each sample's
 * fields in wire order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace torbedex.Protocol
{
    public class RealtimeParameterSample
    {
        public byte Number { get; set; }
        public bool Valid { get; set; }
        public bool SignalValid { get; set; }
        public float SignalValue { get; set; }
        public float ParameterValue { get; set; }
    }

    public class RealtimeValuesPacket
    {
        public List<RealtimeParameterSample> Parameters { get; set; }
    }

    /// <summary>
    /// A RealtimeValues event: version (1), sample count, then per sample the parameter number,
    /// flags (bit 0 Valid, bit 1 SignalValid), signal value and parameter value as f32 LE.
    /// </summary>
    public static class RealtimeProtocolCodec
    {
        private const byte SupportedVersion = 1;
        /// <summary>
        /// One byte for the number, one for the flags, then two 4-byte floats.
        /// </summary>
        private const int SampleSize = 10;

        public static RealtimeValuesPacket Decode(byte[] payload)
        {
            // A count of 0 is valid: the 2-byte payload gives an empty list.
            if (payload == null || payload.Length < 2)
            {
                throw new FormatException("Realtime payload is too short.");
            }
            if (payload[0] != SupportedVersion)
            {
                throw new FormatException("Unsupported realtime payload version: " + payload[0] + ".");
            }

            int count = payload[1];
            // For example, a count of 3 needs exactly 2 + 30 = 32 bytes. Any extra or missing byte
            // is refused rather than partly read, so the reads below never reach the end of the
            // stream.
            if (payload.Length != 2 + count * SampleSize)
            {
                throw new FormatException("Realtime payload length does not fit its sample count.");
            }

            RealtimeValuesPacket packet = new RealtimeValuesPacket();
            packet.Parameters = new List<RealtimeParameterSample>(count);
            // The stream starts at offset 2, past version and count. BinaryReader reads floats as
            // little-endian IEEE singles.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(payload, 2, payload.Length - 2)))
            {
                for (int i = 0; i < count; i++)
                {
                    byte number = reader.ReadByte();
                    byte flags = reader.ReadByte();
                    // Object initializers run in written order, so SignalValue is read before
                    // ParameterValue, matching the wire. Flag bits above bit 1 are ignored.
                    packet.Parameters.Add(new RealtimeParameterSample
                    {
                        Number = number,
                        Valid = (flags & 0x01) != 0,
                        SignalValid = (flags & 0x02) != 0,
                        SignalValue = reader.ReadSingle(),
                        ParameterValue = reader.ReadSingle()
                    });
                }
            }
            return packet;
        }
    }
}
