/*
 * Drives DeviceLogClient against a simulated device holding a set number of log records. It checks
 * that DownloadAllAsync returns every record in device order with matching values and status
 * flags, and that it reports progress once per batch. It also checks that ClearAsync empties the
 * log, that a wrong parameter count throws, and that DeviceLogCodec refuses bad requests and
 * batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using torbedex.Protocol;
using Xunit;

namespace torbedex.Tests
{
    /// <summary>
    /// Download from Internal / SD memory and Delete internal memory, through DeviceLogClient as
    /// the window calls it.
    /// </summary>
    public class LogDownloadTests
    {
        /// <summary>
        /// Keeps every reported value, so the test can check the exact progress sequence and not
        /// just the last value.
        /// </summary>
        private sealed class RecordedProgress : IProgress<double>
        {
            public readonly List<double> Values = new List<double>();

            public void Report(double value)
            {
                Values.Add(value);
            }
        }

        [Fact]
        public async Task Download_ReadsAllRecordsInBatchesOf16()
        {
            using (DeviceLink link = new DeviceLink(logRecords: 40))
            {
                RecordedProgress progress = new RecordedProgress();
                // The 3 passed here is the per-record parameter count, which must match the
                // device's.
                List<DeviceLogRecord> records = await new DeviceLogClient(link.Client).DownloadAllAsync(3, progress);

                // With 40 records read 16 at a time, the reports are 16/40 = 40, 32/40 = 80 and
                // 40/40 = 100, followed by one more 100 when the download finishes.
                Assert.Equal(new[] { 40.0, 80.0, 100.0, 100.0 }, progress.Values);
                Assert.Equal(link.Device.Log.Select(r => r.Timestamp), records.Select(r => r.Timestamp));
                Assert.Equal(
                    link.Device.Log.SelectMany(r => r.Parameters).Select(p => Tuple.Create(p.Number, p.Value, p.Status)),
                    records.SelectMany(r => r.Parameters).Select(p => Tuple.Create(p.Number, p.Value, p.Status)));
                Assert.Contains(records, r => r.Parameters[0].Status == DeviceLogStatus.OverRange);
                Assert.Contains(records, r => r.Parameters[2].Status == DeviceLogStatus.UnderRange);
                // The simulated records are 60 seconds apart.
                Assert.Equal(60u, records[1].Timestamp - records[0].Timestamp);
                // Timestamps are seconds since the Unix epoch, and the newest record must fall
                // within a minute of the local time now.
                Assert.InRange((DateTime.Now - new DateTime(1970, 1, 1).AddSeconds(records[39].Timestamp)).TotalSeconds, 0, 60);
            }
        }

        [Fact]
        public async Task Clear_EmptiesTheLogAndAWrongParameterCountThrows()
        {
            using (DeviceLink link = new DeviceLink(logRecords: 5))
            {
                DeviceLogClient client = new DeviceLogClient(link.Client);
                // Asking for 2 parameters per record from a device that logs 3 throws instead of
                // returning misread records.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadAllAsync(2));

                await client.ClearAsync();
                RecordedProgress progress = new RecordedProgress();
                // An empty log still reports progress once, at 100, so the caller's progress
                // display always ends complete.
                Assert.Empty(await client.DownloadAllAsync(3, progress));
                Assert.Equal(new[] { 100.0 }, progress.Values);
            }
        }

        [Fact]
        public void LogCodec_Refusals()
        {
            // A read request for zero records is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => DeviceLogCodec.EncodeReadRequest(0, 0));

            byte[] batch = { 1, 1, 0, 0, 0, 0, 1, 0, 0, 0, 1, 10, 0, 0, 0, 0, 0, 128, 63, 0 };
            Assert.Equal(1f, DeviceLogCodec.DecodeBatch(batch).Records[0].Parameters[0].Value);
            // DecodeBatch needs the exact length, so both one byte short and one extra byte are
            // refused.
            Assert.Throws<FormatException>(() => DeviceLogCodec.DecodeBatch(batch.Take(19).ToArray()));
            Assert.Throws<FormatException>(() => DeviceLogCodec.DecodeBatch(batch.Concat(new byte[] { 0 }).ToArray()));
            // The leading byte is the batch format version, and changing it makes the batch
            // unreadable.
            batch[0] = 2;
            Assert.Throws<FormatException>(() => DeviceLogCodec.DecodeBatch(batch));
        }
    }
}
