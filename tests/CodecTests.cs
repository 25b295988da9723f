/*
 * Tests the byte-level codecs on their own, without a device. The frame codec's TryTake must find
 * a good frame buried among noise and damaged frames, and must keep an incomplete frame buffered.
 * The settings, device-info and time codecs must round-trip valid data. They must throw
 * FormatException or ArgumentException for a wrong version byte, a wrong length or a field that
 * breaks its limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torbedex.Protocol;
using torbedex.Settings;
using Xunit;

namespace torbedex.Tests
{
    public class CodecTests
    {
        [Fact]
        public void FrameReader_PassesOverNoiseAndCorruptedFrames()
        {
            // Compares Crc16 over the ASCII digits 1 to 9 with a fixed reference value, so a
            // change to the checksum algorithm fails here first.
            Assert.Equal(0x29B1, ProtocolFrameCodec.Crc16(System.Text.Encoding.ASCII.GetBytes("123456789"), 0, 9));

            // The response payload is encoded as { 0, 42 } and decodes below to Result Success
            // with Payload { 42 }. The first payload byte therefore carries the result code and is
            // stripped from Payload.
            byte[] good = ProtocolFrameCodec.Encode(ProtocolFrameKind.Response, ProtocolCommand.ClearLog, 9, new byte[] { 0, 42 });
            byte[] badCrc = (byte[])good.Clone();
            // Flipping every bit of one byte inside the frame makes its CRC stop matching, so
            // TryTake has to discard it.
            badCrc[7] ^= 0xFF;
            byte[] tooLong = { 0xA5, 0x02, 0x21, 0x09, 0x01, 0x10 };
            // The buffer holds two noise bytes, then the damaged frame, then a short fragment that
            // starts like a frame, and only then the good frame.
            List<byte> buffer = new List<byte> { 0x00, 0x13 };
            buffer.AddRange(badCrc);
            buffer.AddRange(tooLong);
            buffer.AddRange(good);

            ProtocolFrameKind kind;
            byte sequence;
            ProtocolFrame frame;
            // One call has to skip everything in front of the good frame and return that frame.
            // Afterwards the buffer is empty, so TryTake removes the bytes it skipped as well as
            // the frame it took.
            Assert.True(ProtocolFrameCodec.TryTake(buffer, out kind, out sequence, out frame));
            ProtocolResponse response = Assert.IsType<ProtocolResponse>(frame);
            Assert.Equal(ProtocolResult.Success, response.Result);
            Assert.Equal(new byte[] { 42 }, response.Payload);
            Assert.Equal(9, sequence);
            Assert.Empty(buffer);

            // Only the first five bytes of a frame are present, so TryTake returns false and keeps
            // all five bytes for the next read to complete.
            buffer.AddRange(good.Take(5));
            Assert.False(ProtocolFrameCodec.TryTake(buffer, out kind, out sequence, out frame));
            Assert.Equal(5, buffer.Count);
        }

        /// <summary>
        /// ParameterCount is 1 to match the single entry in Parameters; the wrongCount case below
        /// depends on these two agreeing.
        /// </summary>
        private static DeviceSettings Sample()
        {
            return new DeviceSettings
            {
                DeviceId = "D-1",
                SamplingPeriodMs = 1000,
                LoggingPeriodMs = 2000,
                ParameterCount = 1,
                Parameters = new List<DeviceParameterSettings> { new DeviceParameterSettings { Number = 1, Name = "T", Unit = "C" } }
            };
        }

        [Fact]
        public void DeviceSettingsCodec_RefusesWhatProtocolMdRefuses()
        {
            byte[] payload = DeviceSettingsCodec.Encode(Sample());
            Assert.Equal("T", DeviceSettingsCodec.Decode(payload).Parameters[0].Name);

            // The first payload byte is the format version, and any other version is refused.
            byte[] otherVersion = (byte[])payload.Clone();
            otherVersion[0] = 2;
            Assert.Throws<FormatException>(() => DeviceSettingsCodec.Decode(otherVersion));
            // Decoding needs the exact length: one byte missing or one extra trailing byte both
            // give FormatException.
            Assert.Throws<FormatException>(() => DeviceSettingsCodec.Decode(payload.Take(payload.Length - 1).ToArray()));
            Assert.Throws<FormatException>(() => DeviceSettingsCodec.Decode(payload.Concat(new byte[] { 0 }).ToArray()));

            // Encode checks field limits before writing: a 21-character DeviceId and a
            // 17-character name are both refused.
            DeviceSettings longId = Sample();
            longId.DeviceId = new string('x', 21);
            Assert.Throws<ArgumentException>(() => DeviceSettingsCodec.Encode(longId));
            DeviceSettings longName = Sample();
            longName.Parameters[0].Name = new string('\u00e9', 17);
            Assert.Throws<ArgumentException>(() => DeviceSettingsCodec.Encode(longName));
            // A ParameterCount that differs from the number of entries in Parameters is refused
            // instead of being written.
            DeviceSettings wrongCount = Sample();
            wrongCount.ParameterCount = 2;
            Assert.Throws<ArgumentException>(() => DeviceSettingsCodec.Encode(wrongCount));
        }

        [Fact]
        public void DeviceInfoAndTimeCodecs()
        {
            // The second byte decides SupportsIotSettings, 2 here and 1 in the next line. The last
            // bytes are a length byte followed by that many name characters.
            DeviceInfo info = DeviceInfoCodec.Decode(new byte[] { 1, 2, 0, 0, 0, 2, (byte)'L', (byte)'1' });
            Assert.Equal("L1", info.ProductName);
            Assert.True(info.SupportsIotSettings);
            Assert.False(DeviceInfoCodec.Decode(new byte[] { 1, 1, 0, 0, 0, 0 }).SupportsIotSettings);
            Assert.Throws<FormatException>(() => DeviceInfoCodec.Decode(new byte[] { 2, 1, 0, 0, 0, 0 }));
            // The length byte asks for three name characters but only one follows, so decoding
            // fails rather than reading past the end.
            Assert.Throws<FormatException>(() => DeviceInfoCodec.Decode(new byte[] { 1, 1, 0, 0, 0, 3, (byte)'L' }));

            // The year is written as a little-endian 16-bit value, followed by one byte each for
            // month, day, hour, minute and second.
            Assert.Equal(new byte[] { 0xE8, 0x07, 12, 31, 23, 59, 58 }, DeviceTimeCodec.Encode(new DateTime(2024, 12, 31, 23, 59, 58)));
        }
    }
}
