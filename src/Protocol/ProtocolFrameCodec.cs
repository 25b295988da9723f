using System;
using System.Collections.Generic;

namespace torbedex.Protocol
{
    /// <summary>
    /// Frame layout: start byte 0xA5, kind, command, sequence, payload length (u16 LE), payload,
    /// then the CRC-16/CCITT-FALSE of everything after the start byte (u16 LE).
    /// </summary>
    public static class ProtocolFrameCodec
    {
        public const byte StartByte = 0xA5;
        public const int MaximumPayloadLength = 4096;

        public static byte[] Encode(ProtocolFrameKind kind, ProtocolCommand command, byte sequence, byte[] payload)
        {
            payload = payload ?? Array.Empty<byte>();
            if (payload.Length > MaximumPayloadLength)
            {
                throw new ArgumentException("Frame payload exceeds 4096 bytes.");
            }

            byte[] frame = new byte[8 + payload.Length];
            frame[0] = StartByte;
            frame[1] = (byte)kind;
            frame[2] = (byte)command;
            frame[3] = sequence;
            frame[4] = (byte)payload.Length;
            frame[5] = (byte)(payload.Length >> 8);
            Buffer.BlockCopy(payload, 0, frame, 6, payload.Length);

            ushort crc = Crc16(frame, 1, 5 + payload.Length);
            frame[6 + payload.Length] = (byte)crc;
            frame[7 + payload.Length] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// Takes the first whole frame from the front of buffer. Bytes before a start byte are
        /// dropped; a frame whose length is over 4096 or whose CRC is wrong is dropped from its
        /// start byte only, so the search goes on from the byte after it. A response without a
        /// result byte is dropped too. Returns false when no whole frame is there yet.
        /// </summary>
        public static bool TryTake(List<byte> buffer, out ProtocolFrameKind kind, out byte sequence, out ProtocolFrame frame)
        {
            kind = 0;
            sequence = 0;
            frame = null;

            while (true)
            {
                int start = buffer.IndexOf(StartByte);
                if (start < 0)
                {
                    buffer.Clear();
                    return false;
                }

                buffer.RemoveRange(0, start);
                if (buffer.Count < 6)
                {
                    return false;
                }

                int length = buffer[4] | (buffer[5] << 8);
                if (length > MaximumPayloadLength)
                {
                    buffer.RemoveAt(0);
                    continue;
                }

                if (buffer.Count < 8 + length)
                {
                    return false;
                }

                byte[] bytes = buffer.GetRange(0, 8 + length).ToArray();
                ushort crc = (ushort)(bytes[6 + length] | (bytes[7 + length] << 8));
                if (crc != Crc16(bytes, 1, 5 + length))
                {
                    buffer.RemoveAt(0);
                    continue;
                }

                buffer.RemoveRange(0, 8 + length);
                kind = (ProtocolFrameKind)bytes[1];
                sequence = bytes[3];
                ProtocolCommand command = (ProtocolCommand)bytes[2];

                if (kind != ProtocolFrameKind.Response)
                {
                    byte[] payload = new byte[length];
                    Buffer.BlockCopy(bytes, 6, payload, 0, length);
                    frame = new ProtocolFrame { Command = command, Payload = payload };
                    return true;
                }

                if (length == 0)
                {
                    continue;
                }

                byte[] data = new byte[length - 1];
                Buffer.BlockCopy(bytes, 7, data, 0, data.Length);
                frame = new ProtocolResponse { Command = command, Result = (ProtocolResult)bytes[6], Payload = data };
                return true;
            }
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, not reflected, no final
        /// XOR. "123456789" gives 0x29B1.
        /// </summary>
        public static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
