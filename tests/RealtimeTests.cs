/*
 * Runs the real-time flow against a simulated device that emits RealtimeValues events every 50 ms.
 * While the event receiver runs, events reach every EventReceived handler, even when another
 * handler throws. Each decoded packet has three parameters, and only the third has a signal
 * reading that matches SimulatedDevice.SignalAt. After the receiver stops, requests still work and
 * the device's events no longer reach the handlers. The codec tests check that
 * RealtimeProtocolCodec refuses truncated or wrong-version payloads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using torbedex.Protocol;
using torbedex.Stubs.Device;
using Xunit;

namespace torbedex.Tests
{
    /// <summary>
    /// USB real-time reading, in the order UsbRealtimeController drives the client.
    /// </summary>
    public class RealtimeTests
    {
        /// <summary>
        /// Polls up to 100 times, 20 ms apart, so for about two seconds at most. It returns quietly
        /// on timeout and leaves the failure to the assertions that follow.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(20);
            }
        }

        [Fact]
        public async Task Realtime_EventsArriveWhileTheReceiverRuns()
        {
            using (DeviceLink link = new DeviceLink(realtimePeriodMs: 50))
            {
                ConcurrentQueue<ProtocolFrame> events = new ConcurrentQueue<ProtocolFrame>();
                link.Client.EventReceived += events.Enqueue;
                // This handler always throws, and the queue still filling up shows that one
                // failing handler does not stop delivery to the others.
                link.Client.EventReceived += frame => { throw new InvalidOperationException("handler fault"); };
                link.Client.StartEventReceiver();
                // Starting the receiver a second time must not break the one already running.
                link.Client.StartEventReceiver();
                Assert.True(link.Client.IsEventReceiverRunning);

                await link.Client.SendRequestAsync(ProtocolCommand.RealtimeStart, null, 2000);
                await WaitFor(() => events.Count >= 2);
                await link.Client.SendRequestAsync(ProtocolCommand.RealtimeStop, null, 2000);
                // The receiver is stopped only after RealtimeStop, so no event is left half-read
                // between the two.
                await link.Client.StopEventReceiverAsync();
                Assert.False(link.Client.IsEventReceiverRunning);

                Assert.True(events.Count >= 2);
                foreach (ProtocolFrame frame in events)
                {
                    Assert.Equal(ProtocolCommand.RealtimeValues, frame.Command);
                    RealtimeValuesPacket packet = RealtimeProtocolCodec.Decode(frame.Payload);
                    Assert.Equal(new byte[] { 1, 2, 3 }, packet.Parameters.Select(p => p.Number));
                    Assert.All(packet.Parameters, p => Assert.True(p.Valid));
                    Assert.Equal(new[] { false, false, true }, packet.Parameters.Select(p => p.SignalValid));
                    RealtimeParameterSample external = packet.Parameters[2];
                    Assert.Equal(SimulatedDevice.SignalAt(link.Device.Settings.Parameters[2], external.ParameterValue), external.SignalValue, 3);
                    Assert.InRange(packet.Parameters[0].ParameterValue, 5f, 35f);
                }
                // The first and last samples differ, which shows the device sends fresh values
                // rather than repeating one.
                Assert.NotEqual(
                    RealtimeProtocolCodec.Decode(events.First().Payload).Parameters[0].ParameterValue,
                    RealtimeProtocolCodec.Decode(events.Last().Payload).Parameters[0].ParameterValue);

                // Stopped, the client reads for itself again, passing over the device's events.
                int count = events.Count;
                await link.Client.SendRequestAsync(ProtocolCommand.RealtimeStart, null, 2000);
                await Task.Delay(300);
                await link.Client.SendRequestAsync(ProtocolCommand.RealtimeStop, null, 2000);
                // The count is unchanged, so events sent while the receiver was stopped went to no
                // handler.
                Assert.Equal(count, events.Count);
            }
        }

        [Fact]
        public void RealtimeCodec_Refusals()
        {
            byte[] payload = { 1, 1, 3, 3, 0, 0, 128, 64, 0, 0, 32, 65 };
            RealtimeParameterSample sample = RealtimeProtocolCodec.Decode(payload).Parameters.Single();
            Assert.Equal(new object[] { (byte)3, true, true, 4f, 10f }, new object[] { sample.Number, sample.Valid, sample.SignalValid, sample.SignalValue, sample.ParameterValue });

            // A payload one byte short, and a payload holding only its version byte, are both
            // refused.
            Assert.Throws<FormatException>(() => RealtimeProtocolCodec.Decode(payload.Take(11).ToArray()));
            Assert.Throws<FormatException>(() => RealtimeProtocolCodec.Decode(new byte[] { 1 }));
            // The first byte is the packet format version, and version 2 is refused.
            payload[0] = 2;
            Assert.Throws<FormatException>(() => RealtimeProtocolCodec.Decode(payload));
        }
    }
}
