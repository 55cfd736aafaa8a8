/*
 * Adapts a HID-class USB device to the UsbDevice base. Open, close, read, write and the byte count
 * are forwarded to a UsbHidDevice, and its data-received and disconnected events are re-raised
 * through the base OnDataReceived and OnDisconnected. The device is addressed by "HID#" plus the
 * device serial. It is configured like a serial link at 38400 baud, 8 data bits, no parity, one
 * stop bit and no handshake.
 */
using System;
using System.Text;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;

namespace RENSAVIA.UsbDevice
{
    internal sealed class HidUsbDevice: UsbDevice
    {
        private readonly DeviceInfo _deviceInfo;
        private readonly UsbHidDevice _usbHidDevice;

        public override DeviceInfo DeviceInfo => _deviceInfo;

        public override bool IsOpen => _usbHidDevice.IsOpen;

        public override int BytesToRead => (int)_usbHidDevice.BytesToRead;

        public HidUsbDevice(DeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
            _usbHidDevice = new UsbHidDevice()
            {
                DeviceName = "HID#" + _deviceInfo.DeviceSerial,
                Encoding = Encoding.Default,
                ReceivedBytesThreshold = 1,
                WriteBufferSize = 4096,
                ReadBufferSize = 8192,
                WriteTimeout = uint.MaxValue,
                BaudRate = 38400,
                Parity = UsbHidParity.None,
                DataBits = 8,
                StopBits = UsbHidStopBits.One,
                Handshake = UsbHidHandshake.None
            };
            // The handlers are attached here and stay attached until Dispose, so events from the
            // HID device reach the base class whenever it is open.
            _usbHidDevice.DataReceived += HandleUsbHidDeviceDataReceived;
            _usbHidDevice.Disconnected += HandleUsbHidDeviceDisconnected;
        }

        public override void Dispose()
        {
            // Handlers are detached before closing so no event reaches the base class during
            // shutdown; Close runs only when open, so disposing an unopened device skips it.
            _usbHidDevice.DataReceived -= HandleUsbHidDeviceDataReceived;
            _usbHidDevice.Disconnected -= HandleUsbHidDeviceDisconnected;
            if (_usbHidDevice.IsOpen)
            {
                _usbHidDevice.Close();
            }
        }

        public override void Open()
        {
            _usbHidDevice.Open();
        }

        public override void Close()
        {
            _usbHidDevice.Close();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _usbHidDevice.Write(buffer, (uint)offset, (uint)count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The HID Read takes no offset and fills a scratch array passed by ref, so only
            // receivedCount bytes are copied into buffer at offset. If Read reports 10 for a count
            // of 64, buffer[offset] through buffer[offset+9] are written and 10 is returned.
            byte[] received = new byte[count];
            int receivedCount = (int)_usbHidDevice.Read(ref received, (uint)count);
            Array.Copy(received, 0, buffer, offset, receivedCount);
            return receivedCount;
        }

        private void HandleUsbHidDeviceDataReceived(object sender, UsbHidData e)
        {
            OnDataReceived(e);
        }

        private void HandleUsbHidDeviceDisconnected(object sender, EventArgs e)
        {
            OnDisconnected(e);
        }
    }
}
