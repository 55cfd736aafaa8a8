/*
 * Adapts a serial port to the UsbDevice base. Open, close, read, write and BytesToRead go straight
 * to a System.IO.Ports.SerialPort named by the device name, at 38400 baud, 8 data bits, no parity,
 * one stop bit and no handshake. DataReceived is re-raised with its SerialData value cast to
 * UsbHidData, and any pin change is reported as a disconnect.
 */
using System;
using System.IO.Ports;
using System.Text;
using RENSAVIA.UsbDevice.Exceptions;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;

namespace RENSAVIA.UsbDevice
{
    internal sealed class SerialUsbDevice: UsbDevice
    {
        private readonly DeviceInfo _deviceInfo;
        private readonly SerialPort _serialPort;

        public override DeviceInfo DeviceInfo => _deviceInfo;

        public override bool IsOpen => _serialPort.IsOpen;

        public override int BytesToRead => _serialPort.BytesToRead;

        public SerialUsbDevice(DeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
            // WriteTimeout -1 is SerialPort.InfiniteTimeout, so Write blocks until all bytes are
            // handed over.
            _serialPort = new SerialPort(_deviceInfo.DeviceName)
            {
                Encoding = Encoding.Default,
                ReceivedBytesThreshold = 1,
                WriteBufferSize = 4096,
                ReadBufferSize = 8192,
                WriteTimeout = -1,
                BaudRate = 38400,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                Handshake = Handshake.None
            };
            _serialPort.DataReceived += HandleSerialPortDataReceived;
            _serialPort.PinChanged += HandleSerialPortPinChanged;
        }

        public override void Dispose()
        {
            // Handlers are detached first so no event fires while closing; Close runs only when
            // open, then the port is disposed.
            _serialPort.DataReceived -= HandleSerialPortDataReceived;
            _serialPort.PinChanged -= HandleSerialPortPinChanged;
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }
            _serialPort.Dispose();
        }

        public override void Open()
        {
            _serialPort.Open();
        }

        public override void Close()
        {
            _serialPort.Close();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _serialPort.Write(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _serialPort.Read(buffer, offset, count);
        }

        private void HandleSerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The cast passes the numeric value of the SerialData member, Chars or Eof, not a
            // mapping by name.
            OnDataReceived((UsbHidData)e.EventType);
        }

        private void HandleSerialPortPinChanged(object sender, SerialPinChangedEventArgs e)
        {
            // A change on any pin is treated as the device going away.
            OnDisconnected(EventArgs.Empty);
        }
    }
}
