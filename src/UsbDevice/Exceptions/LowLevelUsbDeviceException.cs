/*
 * An exception that carries only a message; the device classes throw it.
 */
using System;

namespace RENSAVIA.UsbDevice.Exceptions
{
    public class LowLevelUsbDeviceException : Exception
    {
        public LowLevelUsbDeviceException(string message) : base(message)
        {
        }
    }
}
