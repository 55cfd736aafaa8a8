using System.IO;
using RENSAVIA.UsbDevice.Stubs;
using SPORTident.Communication.UsbDevice;
using Xunit;

namespace RENSAVIA.UsbDevice.Tests
{
    // The tests that write the stand-ins' list files in the working directory.
    [Collection("List files")]
    public class ListFileTests
    {
        private const string HID_DEVICES_FILE = "usbhid-devices.txt";

        [Fact]
        public void ReadersOpenAnswerAndCloseOnBothTransports()
        {
            using (var sa3Reader = new SmartAccessReader(12345, "0512"))
            using (var sa2Reader = new SmartAccessReader(23456, "0433"))
            {
                File.WriteAllText(HID_DEVICES_FILE, $"35017 00023456 {sa2Reader.PortName}\n");
                var comPort = new DeviceInfo(DeviceType.COMPort) { DeviceName = sa3Reader.PortName };
                var hid = new DeviceInfo(DeviceType.HID) { DeviceSerial = "00023456" };
                foreach (var (deviceInfo, version) in new[] { (comPort, "0512"), (hid, "0433") })
                {
                    using (var device = new SaUsbDevice(deviceInfo))
                    {
                        for (int opening = 0; opening < 2; opening++)
                        {
                            device.Open();
                            Assert.True(device.IsOpen);
                            Assert.Equal(version, device.GetFirmwareVersion());
                            device.Close();
                            Assert.False(device.IsOpen);
                        }
                    }
                }
                File.Delete(HID_DEVICES_FILE);
            }
        }
    }
}
