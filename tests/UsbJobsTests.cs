/*
 * Repeats the exchanges behind the Device Setting tab over a DeviceLink to a simulated device.
 * Each request goes through ProtocolClient.SendRequestAsync with a timeout, and the response
 * payload is decoded with the matching codec. The tests cover reading device info, common settings
 * and IoT settings in connect order. They also cover writing settings and reading them back,
 * refused writes leaving the stored settings unchanged, setting the clock, resetting battery
 * usage, and the timeout, disconnected and unknown-command failures.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using torbedex.Protocol;
using torbedex.Settings;
using Xunit;

namespace torbedex.Tests
{
    /// <summary>
    /// The Device Setting tab's exchanges, made the way MainWindow makes them.
    /// </summary>
    public class UsbJobsTests
    {
        /// <summary>
        /// Sends GetCommonSettings with no payload and decodes the reply. Several tests use it to
        /// read back what a write stored.
        /// </summary>
        private static async Task<DeviceSettings> ReadSettings(ProtocolClient client)
        {
            ProtocolResponse response = await client.SendRequestAsync(ProtocolCommand.GetCommonSettings, null, timeoutMs: 2000);
            return DeviceSettingsCodec.Decode(response.Payload);
        }

        [Fact]
        public async Task Connect_ReadsDeviceInfoThenSettingsThenIotSettings()
        {
            using (DeviceLink link = new DeviceLink())
            {
                // The order matches a connect: device info first, because its SupportsIotSettings
                // flag decides whether the IoT settings are worth asking for.
                ProtocolResponse infoResponse = await link.Client.SendRequestAsync(ProtocolCommand.GetDeviceInfo, null, timeoutMs: 2000);
                DeviceInfo info = DeviceInfoCodec.Decode(infoResponse.Payload);
                Assert.False(string.IsNullOrWhiteSpace(info.ProductName));
                Assert.True(info.SupportsIotSettings);

                DeviceSettings settings = await ReadSettings(link.Client);
                Assert.Equal("D-1", settings.DeviceId);
                Assert.Equal(new byte[] { 1, 2, 3 }, settings.Parameters.Select(p => p.Number));
                // The device clock follows the host clock, so only the year is compared, since the
                // later fields may move during the test.
                Assert.Equal(DateTime.Now.Year, settings.DateTime.Year);

                ProtocolResponse iotResponse = await link.Client.SendRequestAsync(ProtocolCommand.GetIotSettings, null, timeoutMs: 2000);
                IotSettings iot = IotSettingsCodec.Decode(iotResponse.Payload);
                Assert.Equal(link.Device.Iot.Ssid, iot.Ssid);
                Assert.Equal(IotConnectionMode.TcpServer, iot.ConnectionMode);
            }
        }

        [Fact]
        public async Task SaveSetting_IsReadBackAndRefusalsThrow()
        {
            using (DeviceLink link = new DeviceLink())
            {
                DeviceSettings settings = await ReadSettings(link.Client);
                settings.SamplingPeriodMs = 2000;
                settings.LoggingPeriodMs = 6000;
                settings.Parameters[2].NormalMax = 9.5f;
                settings.Parameters[0].Unit = "F";
                settings.Parameters[1].AlarmEnabled = true;
                // Several kinds of field change together here: the two periods, a limit, a unit
                // and an alarm flag, so the read-back covers each kind.
                await link.Client.SendRequestAsync(ProtocolCommand.SetCommonSettings, DeviceSettingsCodec.Encode(settings), timeoutMs: 3000);

                DeviceSettings reloaded = await ReadSettings(link.Client);
                // The device clock moves on between the write and the read, so the written time is
                // copied in first. Otherwise the byte comparison would fail on the clock alone.
                reloaded.DateTime = settings.DateTime;
                // Comparing the encoded bytes checks every field at once, including the parameter
                // entries.
                Assert.Equal(DeviceSettingsCodec.Encode(settings), DeviceSettingsCodec.Encode(reloaded));

                // 6000 is 3 × 2000 and was accepted above, while 5000 is not a whole multiple of
                // the 2000 ms sampling period and is refused.
                settings.LoggingPeriodMs = 5000;
                InvalidOperationException notMultiple = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => link.Client.SendRequestAsync(ProtocolCommand.SetCommonSettings, DeviceSettingsCodec.Encode(settings), timeoutMs: 3000));
                // The device's result name, InvalidPayload, appears in the exception message.
                Assert.Contains("InvalidPayload", notMultiple.Message);

                settings.LoggingPeriodMs = 6000;
                // Dropping a parameter while keeping ParameterCount consistent at 2 still makes
                // the device refuse the write.
                settings.Parameters.RemoveAt(2);
                settings.ParameterCount = 2;
                await Assert.ThrowsAsync<InvalidOperationException>(
                    () => link.Client.SendRequestAsync(ProtocolCommand.SetCommonSettings, DeviceSettingsCodec.Encode(settings), timeoutMs: 3000));
                // Both refused writes left the stored settings as they were: LoggingPeriodMs is
                // still 6000 and ParameterCount is still 3.
                Assert.Equal(6000u, (await ReadSettings(link.Client)).LoggingPeriodMs);
                Assert.Equal(3, (await ReadSettings(link.Client)).ParameterCount);
            }
        }

        [Fact]
        public async Task SetDeviceTime_SetsTheDeviceClock()
        {
            using (DeviceLink link = new DeviceLink())
            {
                DateTime time = new DateTime(2024, 2, 29, 13, 14, 15);
                await link.Client.SendRequestAsync(ProtocolCommand.SetDeviceTime, DeviceTimeCodec.Encode(time), timeoutMs: 2000);

                DeviceDateTime clock = (await ReadSettings(link.Client)).DateTime;
                Assert.Equal(new object[] { 2024, 2, 29, 13, 14 }, new object[] { (int)clock.Year, (int)clock.Month, (int)clock.Day, (int)clock.Hour, (int)clock.Minute });
                // The second may have moved on by up to two, because the device clock keeps
                // running between SetDeviceTime and the read-back.
                Assert.InRange((int)clock.Second, 15, 17);
            }
        }

        [Fact]
        public async Task NewBattery_ResetsTheUsageCounter()
        {
            using (DeviceLink link = new DeviceLink())
            {
                // The counter starts above zero, so the reset can actually be seen.
                Assert.NotEqual(0u, link.Device.BatteryUsage);
                await link.Client.SendRequestAsync(ProtocolCommand.ResetBatteryUsage, null, timeoutMs: 2000);
                Assert.Equal(0u, link.Device.BatteryUsage);
            }
        }

        [Fact]
        public async Task ApplyWifiSetting_IsReadBack()
        {
            using (DeviceLink link = new DeviceLink())
            {
                IotSettings written = new IotSettings
                {
                    DeviceId = "D-7",
                    WifiMode = IotWifiMode.AccessPoint,
                    ConnectionMode = IotConnectionMode.CloudTCP,
                    IpMode = IotIpMode.Static,
                    KeepAlive = true,
                    KeepSynced = true,
                    SendIntervalSeconds = 300,
                    UtcOffsetMinutes = -570,
                    Ssid = "office",
                    WifiPassword = "secret-pass",
                    StaticIp = new byte[] { 192, 168, 4, 1 },
                    Subnet = new byte[] { 255, 255, 255, 0 },
                    RemoteHost = "default",
                    RemotePort = 80
                };
                // The write is encoded with true, and the read-back must equal the same settings
                // encoded with false. This request gets a much longer timeout than the others.
                await link.Client.SendRequestAsync(ProtocolCommand.SetIotSettings, IotSettingsCodec.Encode(written, true), timeoutMs: 20000);

                ProtocolResponse response = await link.Client.SendRequestAsync(ProtocolCommand.GetIotSettings, null, timeoutMs: 2000);
                Assert.Equal(IotSettingsCodec.Encode(written, false), response.Payload);
            }
        }

        [Fact]
        public async Task Request_ErrorPaths()
        {
            // With startDevice false nothing answers, so the request ends in TimeoutException
            // after 300 ms.
            using (DeviceLink link = new DeviceLink(startDevice: false))
            {
                await Assert.ThrowsAsync<TimeoutException>(
                    () => link.Client.SendRequestAsync(ProtocolCommand.GetDeviceInfo, null, timeoutMs: 300));

                // Once the port is closed, the request fails straight away with a fixed message
                // instead of waiting for the timeout.
                link.Port.Close();
                InvalidOperationException closed = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => link.Client.SendRequestAsync(ProtocolCommand.GetDeviceInfo, null, timeoutMs: 300));
                Assert.Equal("USB device is not connected.", closed.Message);
            }

            using (DeviceLink link = new DeviceLink())
            {
                InvalidOperationException unknown = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => link.Client.SendRequestAsync((ProtocolCommand)0x7F, null, timeoutMs: 2000));
                Assert.Contains("UnknownCommand", unknown.Message);
            }
        }
    }
}
