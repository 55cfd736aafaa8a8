/*
 * Plain holder of string descriptors for a COM device, with no behaviour; unset properties stay
 * null.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public class ComDeviceInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string BusReportedDeviceDescription { get; set; }
        public string FriendlyName { get; set; }
        public string InstanceId { get; set; }
    }
}
