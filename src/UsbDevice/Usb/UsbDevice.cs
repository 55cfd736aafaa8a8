/*
 * Defines the common shape for a USB device: open, close, raw reads and writes, and a pending byte
 * count. Subclasses report incoming data and disconnection through the protected On methods, which
 * raise the two handler fields.
 */
using System;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;

namespace RENSAVIA.UsbDevice
{
    public abstract class UsbDevice : IDisposable
    {
        /// <summary>
        /// These are public delegate fields, not events, so any holder can assign or invoke them.
        /// The On helpers skip the call when no handler is attached.
        /// </summary>
        public EventHandler<UsbHidData> DataReceived;
        public EventHandler Disconnected;

        public abstract DeviceInfo DeviceInfo { get; }

        public abstract bool IsOpen { get; }

        public abstract int BytesToRead { get; }

        public abstract void Dispose();

        public abstract void Open();

        public abstract void Close();

        public abstract void Write(byte[] buffer, int offset, int count);

        public abstract int Read(byte[] buffer, int offset, int count);

        protected void OnDataReceived(UsbHidData e)
        {
            DataReceived?.Invoke(this, e);
        }

        protected void OnDisconnected(EventArgs e)
        {
            Disconnected?.Invoke(this, e);
        }
    }
}
