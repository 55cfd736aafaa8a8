// Stand-in for SPORTident's communication library (not served by any registry). There is no real HID here: the readers
// that are plugged in are the lines "<product id> <serial> <serial line path>" of usbhid-devices.txt in the working
// directory, and an opened device carries its reader's bytes over that serial line.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace SPORTident.Communication.UsbDevice.UsbHid
{
    public class UsbHidDevice
    {
        private const string DEVICES_FILE = "usbhid-devices.txt";
        private const string DEVICE_NAME_PREFIX = "HID#";

        private SerialPort _serialPort;

        public event EventHandler<UsbHidData> DataReceived;
#pragma warning disable CS0067 // No reader here is unplugged while it is open.
        public event EventHandler Disconnected;
#pragma warning restore CS0067

        public string DeviceName { get; set; }
        public Encoding Encoding { get; set; }
        public int ReceivedBytesThreshold { get; set; }
        public int WriteBufferSize { get; set; }
        public int ReadBufferSize { get; set; }
        public uint WriteTimeout { get; set; }
        public int BaudRate { get; set; }
        public UsbHidParity Parity { get; set; }
        public int DataBits { get; set; }
        public UsbHidStopBits StopBits { get; set; }
        public UsbHidHandshake Handshake { get; set; }

        public bool IsOpen => _serialPort != null && _serialPort.IsOpen;

        public uint BytesToRead => (uint)_serialPort.BytesToRead;

        public static List<DeviceInfo> GetDevices()
        {
            return ReadDeviceLines()
                .Select(fields => new DeviceInfo(DeviceType.HID)
                {
                    DeviceSerial = fields[1],
                    DeviceInstancePath = new DeviceInstancePath { Pid = ushort.Parse(fields[0]) }
                })
                .ToList();
        }

        public void Open()
        {
            var device = ReadDeviceLines().FirstOrDefault(fields => DEVICE_NAME_PREFIX + fields[1] == DeviceName);
            if (device == null)
            {
                throw new IOException("The USB HID device " + DeviceName + " is not connected.");
            }
            _serialPort = new SerialPort(device[2]);
            _serialPort.DataReceived += (sender, e) => DataReceived?.Invoke(this, UsbHidData.Chars);
            _serialPort.Open();
        }

        public void Close()
        {
            _serialPort?.Close();
        }

        public uint Read(ref byte[] buffer, uint count)
        {
            return (uint)_serialPort.Read(buffer, 0, (int)count);
        }

        public void Write(byte[] buffer, uint offset, uint count)
        {
            _serialPort.Write(buffer, (int)offset, (int)count);
        }

        private static IEnumerable<string[]> ReadDeviceLines()
        {
            if (!File.Exists(DEVICES_FILE))
            {
                return new string[0][];
            }
            return File.ReadAllLines(DEVICES_FILE)
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 3);
        }
    }
}
