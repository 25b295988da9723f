/*
 * Checks CalibrationClient against the simulated device behind DeviceLink. A valid upload for
 * entry 2 shows up in the device's Calibrations table with its points in order, and a delete
 * removes it. Bad uploads and deletes throw InvalidOperationException and leave the table empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using torbedex.CalibrationSupport;
using Xunit;

namespace torbedex.Tests
{
    public class CalibrationTests
    {
        /// <summary>
        /// Reads the flat argument list as reading, reference pairs. Each step of two makes one
        /// point, so callers pass an even count, since an odd last value has no partner to read.
        /// </summary>
        private static List<CalibrationPoint> Points(params float[] readingsAndReferences)
        {
            List<CalibrationPoint> points = new List<CalibrationPoint>();
            for (int i = 0; i < readingsAndReferences.Length; i += 2)
            {
                points.Add(new CalibrationPoint { ReadingValue = readingsAndReferences[i], ReferenceValue = readingsAndReferences[i + 1] });
            }
            return points;
        }

        [Fact]
        public async Task Calibration_UploadDeleteAndRefusals()
        {
            using (DeviceLink link = new DeviceLink())
            {
                CalibrationClient client = new CalibrationClient(link.Client);
                // Three points are sent, and the assertion flattens them back into pairs, so the
                // device must keep both the values and their order.
                await client.SetAsync(2, Points(0.5f, 1f, 4f, 3.75f, 9.25f, 10f));
                Assert.Equal(new[] { 0.5f, 1f, 4f, 3.75f, 9.25f, 10f },
                    link.Device.Calibrations[2].SelectMany(p => new[] { p.ReadingValue, p.ReferenceValue }));

                await client.DeleteAsync(2);
                Assert.False(link.Device.Calibrations.ContainsKey(2));

                // Each refused call changes one thing from a working call: a repeated reading of
                // 4f, a single point, entry 9, or deleting entry 9, which was never set.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.SetAsync(1, Points(4f, 1f, 4f, 2f)));
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.SetAsync(1, Points(4f, 1f)));
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.SetAsync(9, Points(1f, 1f, 2f, 2f)));
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.DeleteAsync(9));
                // The table is still empty afterwards, so none of the refused calls left a partial
                // entry behind.
                Assert.Empty(link.Device.Calibrations);
            }
        }
    }
}
