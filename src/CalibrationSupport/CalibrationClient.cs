using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using torbedex.Protocol;

namespace torbedex.CalibrationSupport
{
    public class CalibrationPoint
    {
        public float ReadingValue { get; set; }
        public float ReferenceValue { get; set; }
    }

    /// <summary>
    /// Uploads and deletes a parameter's calibration table. The device refuses a point count
    /// outside 2 to 20 and readings that are not strictly increasing.
    /// </summary>
    public class CalibrationClient
    {
        private const int TimeoutMs = 5000;

        private readonly ProtocolClient _protocolClient;

        public CalibrationClient(ProtocolClient protocolClient)
        {
            if (protocolClient == null)
            {
                throw new ArgumentNullException("protocolClient");
            }
            _protocolClient = protocolClient;
        }

        /// <summary>
        /// Payload: parameter number, point count, then each point's reading and reference as f32
        /// LE.
        /// </summary>
        public async Task SetAsync(byte parameterNumber, List<CalibrationPoint> points)
        {
            if (points == null)
            {
                throw new ArgumentNullException("points");
            }

            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(parameterNumber);
                writer.Write((byte)points.Count);
                foreach (CalibrationPoint point in points)
                {
                    writer.Write(point.ReadingValue);
                    writer.Write(point.ReferenceValue);
                }
                writer.Flush();
                await _protocolClient.SendRequestAsync(ProtocolCommand.SetCalibration, stream.ToArray(), TimeoutMs);
            }
        }

        public async Task DeleteAsync(byte parameterNumber)
        {
            await _protocolClient.SendRequestAsync(ProtocolCommand.DeleteCalibration, new[] { parameterNumber }, TimeoutMs);
        }
    }
}
