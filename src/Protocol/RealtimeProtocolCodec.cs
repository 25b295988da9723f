using System;
using System.Collections.Generic;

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
        private const int SampleSize = 10;

        public static RealtimeValuesPacket Decode(byte[] payload)
        {
            if (payload == null || payload.Length < 2)
            {
                throw new FormatException("Realtime payload is too short.");
            }
            if (payload[0] != SupportedVersion)
            {
                throw new FormatException("Unsupported realtime payload version: " + payload[0] + ".");
            }

            int count = payload[1];
            if (payload.Length != 2 + count * SampleSize)
            {
                throw new FormatException("Realtime payload length does not fit its sample count.");
            }

            RealtimeValuesPacket packet = new RealtimeValuesPacket();
            packet.Parameters = new List<RealtimeParameterSample>(count);
            for (int position = 2; position < payload.Length; position += SampleSize)
            {
                packet.Parameters.Add(new RealtimeParameterSample
                {
                    Number = payload[position],
                    Valid = (payload[position + 1] & 0x01) != 0,
                    SignalValid = (payload[position + 1] & 0x02) != 0,
                    SignalValue = ReadSingle(payload, position + 2),
                    ParameterValue = ReadSingle(payload, position + 6)
                });
            }
            return packet;
        }

        private static float ReadSingle(byte[] data, int position)
        {
            byte[] bytes = new byte[] { data[position], data[position + 1], data[position + 2], data[position + 3] };
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToSingle(bytes, 0);
        }
    }
}
