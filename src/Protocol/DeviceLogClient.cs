/*
 * Downloads a device's stored log in batches through the protocol client and clears that log on
 * request. DownloadAllAsync encodes each read with DeviceLogCodec, sends it, decodes the reply,
 * and checks the parameter count and start index against what it asked for. The total record count
 * in the first reply becomes a snapshot for the whole download. Records beyond that snapshot are
 * not fetched, and progress is a percentage of it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace torbedex.Protocol
{
    public class DeviceLogClient
    {
        /// <summary>
        /// Records asked for per request. It must fit in a byte and be non-zero, because
        /// EncodeReadRequest takes the count as a byte and rejects zero.
        /// </summary>
        private const byte RequestedBatchRecords = 16;

        private readonly ProtocolClient _protocolClient;

        public DeviceLogClient(ProtocolClient protocolClient)
        {
            if (protocolClient == null)
            {
                throw new ArgumentNullException("protocolClient");
            }
            _protocolClient = protocolClient;
        }

        /// <summary>
        /// Returns records in device order from index 0. It throws when a reply's parameter count
        /// differs from expectedParameterCount, when a reply starts at an index other than the one
        /// requested, or when the device's total falls below what has already been read.
        /// </summary>
        public async Task<List<DeviceLogRecord>> DownloadAllAsync(byte expectedParameterCount, IProgress<double> progress = null)
        {
            List<DeviceLogRecord> result = new List<DeviceLogRecord>();

            uint nextIndex = 0;
            uint snapshotTotalRecords = 0;
            bool firstBatch = true;

            do
            {
                byte requestedRecords = RequestedBatchRecords;

                if (!firstBatch)
                {
                    // The snapshot is only known after the first reply, so the first request
                    // always asks for the full 16. This cannot underflow, because nextIndex is
                    // capped at snapshotTotalRecords below.
                    uint remaining = snapshotTotalRecords - nextIndex;
                    if (remaining == 0)
                    {
                        break;
                    }

                    if (remaining < RequestedBatchRecords)
                    {
                        // Example: with a snapshot of 40 and nextIndex 32, remaining is 8, so 8
                        // are requested instead of 16. The cast is exact because remaining is
                        // below 16.
                        requestedRecords = (byte)remaining;
                    }
                }

                byte[] request = DeviceLogCodec.EncodeReadRequest(nextIndex, requestedRecords);
                ProtocolFrame response = await _protocolClient.SendRequestAsync(ProtocolCommand.ReadLogBatch, request, 5000);

                DeviceLogBatch batch = DeviceLogCodec.DecodeBatch(response.Payload);

                if (batch.ParameterCount != expectedParameterCount)
                {
                    throw new InvalidOperationException("Device log parameter count does not match device settings.");
                }

                if (batch.StartIndex != nextIndex)
                {
                    throw new InvalidOperationException("Unexpected log start index.");
                }

                if (firstBatch)
                {
                    // The first reply fixes the total for the rest of the loop. An empty log
                    // returns the empty list at once with progress 100.
                    snapshotTotalRecords = batch.TotalRecords;
                    firstBatch = false;

                    if (snapshotTotalRecords == 0)
                    {
                        if (progress != null)
                        {
                            progress.Report(100.0);
                        }
                        return result;
                    }
                }

                // A current total below the records already read means the device's log shrank
                // during the download.
                if (batch.TotalRecords < nextIndex)
                {
                    throw new InvalidOperationException("Device log changed unexpectedly during download.");
                }

                if (batch.Records == null)
                {
                    throw new InvalidOperationException("Device returned an invalid log batch.");
                }

                if (batch.Records.Count == 0)
                {
                    // 最後尾に到達している場合は終了し、それ以外は無限ループを避けて異常終了する。
                    if (nextIndex >= snapshotTotalRecords)
                    {
                        break;
                    }

                    throw new InvalidOperationException(
                        "Device returned an empty log batch before download completed.");
                }

                // Extra records beyond the snapshot are dropped. For example, with a snapshot of
                // 40 and nextIndex 32, a reply of 16 records keeps only 8.
                uint expectedRecordsInBatch = snapshotTotalRecords - nextIndex;
                int acceptedRecords = batch.Records.Count;

                // 安全策。端末が未要求分のレコードを返しても snapshotTotalRecords を
                // 超えて保存しない。
                if ((uint)acceptedRecords > expectedRecordsInBatch)
                {
                    acceptedRecords = (int)expectedRecordsInBatch;
                }

                if (acceptedRecords <= 0)
                {
                    break;
                }

                for (int i = 0; i < acceptedRecords; i++)
                {
                    result.Add(batch.Records[i]);
                }

                nextIndex += (uint)acceptedRecords;

                // Example: 24 of 40 read gives 60.0. The clamp keeps reports at 100 or below.
                double percent = nextIndex * 100.0 / snapshotTotalRecords;
                if (percent > 100.0)
                {
                    percent = 100.0;
                }

                if (progress != null)
                {
                    progress.Report(percent);
                }
            }
            while (nextIndex < snapshotTotalRecords);

            // The normal end of the loop also reports 100.
            if (progress != null)
            {
                progress.Report(100.0);
            }

            return result;
        }

        public async Task ClearAsync()
        {
            // Passes 10000 as the third argument, where reads pass 5000.
            await _protocolClient.SendRequestAsync(ProtocolCommand.ClearLog, null, 10000);
        }
    }
}
