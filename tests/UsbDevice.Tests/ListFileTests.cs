/*
 * These tests write setupapi-ports.txt and usbhid-devices.txt in the working directory and check
 * which lines ConnectedSaDevices counts as readers, in what order, and what its uninstall leaves
 * in the ports file. The last test also opens each listed reader through SaUsbDevice, against
 * simulated readers on pseudo-terminals. The tests share these two files, so they sit in one xUnit
 * collection and therefore don't run in parallel with each other. Each test deletes the files it
 * wrote before it ends.
 */
using System.IO;
using System.Linq;
using RENSAVIA.UsbDevice.Stubs;
using SPORTident.Communication.UsbDevice;
using Xunit;

namespace RENSAVIA.UsbDevice.Tests
{
    // The tests that write the stand-ins' list files in the working directory.
    [Collection("List files")]
    public class ListFileTests
    {
        /// <summary>
        /// Pipe-separated port lines: port name, two descriptions, a display name, and an instance
        /// id whose last segment is the serial (COM3 gives 00012345).
        /// </summary>
        private const string PORTS_FILE = "setupapi-ports.txt";
        private const string HID_DEVICES_FILE = "usbhid-devices.txt";
        private const string SA3_BY_DESCRIPTION = @"COM3|USB Serial Device|SmartAccess Virtual ComPort|USB Serial Device (COM3)|USB\VID_0483&PID_5740\00012345";
        /// <summary>
        /// The third field is empty, so only the VID/PID in the instance id can mark this line as a
        /// reader.
        /// </summary>
        private const string SA3_BY_INSTANCE_ID = @"COM4|USB Serial Device||USB Serial Device (COM4)|USB\VID_0483&PID_5740\00054321";
        /// <summary>
        /// Matches neither the description nor the VID/PID, so it must never be listed or
        /// uninstalled.
        /// </summary>
        private const string OTHER_PORT = @"COM5|Communications Port|Communications Port||ACPI\PNP0501\1";
        /// <summary>
        /// Matches as a reader but has no port name, and the first test expects it to be left out.
        /// </summary>
        private const string PORT_WITHOUT_NAME = @"|USB Serial Device|SmartAccess Virtual ComPort||USB\VID_0483&PID_5740\00099999";

        [Fact]
        public void ConnectedReadersAreTheSa2HidReadersThenTheSa3ComPorts()
        {
            File.WriteAllLines(PORTS_FILE, new[] { OTHER_PORT, SA3_BY_DESCRIPTION, PORT_WITHOUT_NAME, SA3_BY_INSTANCE_ID });
            // The lines are product id, serial and path. Listing never opens the path, so
            // /dev/null is enough. Product id 1234 is expected to be skipped, while 35017 and
            // 60032 are kept.
            File.WriteAllLines(HID_DEVICES_FILE, new[] { "35017 00011111 /dev/null", "1234 00033333 /dev/null", "60032 00022222 /dev/null" });

            var devices = ConnectedSaDevices.GetConnectedUsbDevices();
            // HID readers come first, in file order, then COM ports, in file order, which gives
            // four devices.
            Assert.Equal(
                new[] { (DeviceType.HID, "00011111"), (DeviceType.HID, "00022222"), (DeviceType.COMPort, "00012345"), (DeviceType.COMPort, "00054321") },
                devices.Select(device => (device.DeviceType, device.DeviceSerial)));
            // For a COM port, DeviceName is the port name from the first field.
            Assert.Equal(new[] { "COM3", "COM4" }, devices.Skip(2).Select(device => device.DeviceName));
            Assert.Equal("00011111", ConnectedSaDevices.GetFirstConnectedSaUsbDevice().DeviceSerial);

            File.Delete(PORTS_FILE);
            File.Delete(HID_DEVICES_FILE);
            Assert.Null(ConnectedSaDevices.GetFirstConnectedSaUsbDevice());
        }

        [Fact]
        public void UninstallRemovesExactlyTheSa3ComPorts()
        {
            File.WriteAllLines(PORTS_FILE, new[] { SA3_BY_DESCRIPTION, OTHER_PORT, SA3_BY_INSTANCE_ID });

            ConnectedSaDevices.UninstallConnectedSaUsbDeviceComPort();
            // Only the two SA3 lines are removed, and the other line keeps its place.
            Assert.Equal(new[] { OTHER_PORT }, File.ReadAllLines(PORTS_FILE));
            // This relies on no usbhid-devices.txt being present, since the other tests delete
            // theirs.
            Assert.Empty(ConnectedSaDevices.GetConnectedUsbDevices());
            File.Delete(PORTS_FILE);
        }

        [Fact]
        public void ConnectedReadersOpenAnswerAndCloseOnBothTransports()
        {
            using (var sa3Reader = new SmartAccessReader(12345, "0512"))
            using (var sa2Reader = new SmartAccessReader(23456, "0433"))
            {
                // The port name is the pseudo-terminal path, so SaUsbDevice opens the simulated
                // SA3 reader.
                File.WriteAllText(PORTS_FILE, $"{sa3Reader.PortName}|USB Serial Device|SmartAccess Virtual ComPort||USB\\VID_0483&PID_5740\\00012345\n");
                File.WriteAllText(HID_DEVICES_FILE, $"35017 00023456 {sa2Reader.PortName}\n");
                var devices = ConnectedSaDevices.GetConnectedUsbDevices();
                Assert.Equal(new[] { DeviceType.HID, DeviceType.COMPort }, devices.Select(device => device.DeviceType));
                // HID is listed first, so the pairs are (SA2, "0433") and then (SA3, "0512").
                foreach (var (deviceInfo, version) in devices.Zip(new[] { "0433", "0512" }))
                {
                    using (var device = new SaUsbDevice(deviceInfo))
                    {
                        // A second round checks that a closed device reopens. The reader holds its
                        // slave side open, so the terminal survives the close.
                        for (int opening = 0; opening < 2; opening++)
                        {
                            device.Open();
                            Assert.True(device.IsOpen);
                            // The version is read from the four characters that the reader's
                            // constructor placed at 0x18C.
                            Assert.Equal(version, device.GetFirmwareVersion());
                            device.Close();
                            Assert.False(device.IsOpen);
                        }
                    }
                }
                File.Delete(PORTS_FILE);
                File.Delete(HID_DEVICES_FILE);
            }
        }
    }
}
