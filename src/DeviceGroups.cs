/*
 * Holds one sensor reading as plain settable properties, with no behaviour or validation of its
 * own; Value and both range bounds are floats, while Date and Time are kept as separate strings.
 */
namespace torbedex
{
    public class DeviceGroups
    {
        public string Station_name { get; set; }
        public string sensor_name { get; set; }
        public float Value { get; set; }
        public string unit { get; set; }
        public string Status { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public int Device_ID { get; set; }
        public uint count { get; set; }
        public uint sensor_code { get; set; }
        public string Sensor_ID { get; set; }
        public float L_range { get; set; }
        public float H_range { get; set; }
        public string Main_Role { get; set; }
        public string Editable { get; set; }
        public string Edit_range { get; set; }
    }
}
