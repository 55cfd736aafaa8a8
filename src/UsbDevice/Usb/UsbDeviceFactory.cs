/*
 * Maps a device's type to the matching UsbDevice subclass. A null info or any other type returns
 * null, so callers must check the result.
 */
using SPORTident.Communication.UsbDevice;

namespace RENSAVIA.UsbDevice
{
    public static class UsbDeviceFactory
    {
        public static UsbDevice Create(DeviceInfo deviceInfo)
        {
            switch (deviceInfo?.DeviceType)
            {
                case DeviceType.COMPort:
                    return new SerialUsbDevice(deviceInfo);
                case DeviceType.HID:
                    return new HidUsbDevice(deviceInfo);
            }

            return null;
        }
    }
}
