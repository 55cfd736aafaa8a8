// Stand-in for SPORTident's communication library (not served by any registry): what it knows of a connected USB device.
namespace SPORTident.Communication.UsbDevice
{
    public enum DeviceType
    {
        COMPort,
        HID
    }

    public class DeviceInstancePath
    {
        public ushort Pid { get; set; }

        public string InstancePath { get; set; }
    }

    public class DeviceInfo
    {
        public DeviceType DeviceType { get; }

        public string DeviceName { get; set; }

        public string DeviceSerial { get; set; }

        public DeviceInstancePath DeviceInstancePath { get; set; }

        public DeviceInfo(DeviceType deviceType)
        {
            DeviceType = deviceType;
            DeviceInstancePath = new DeviceInstancePath();
        }
    }
}
