/*
 * Exception that carries only a message and adds nothing to the base Exception.
 */
using System;

namespace RENSAVIA.UsbDevice.Exceptions
{
    public class SaUsbDeviceException : Exception
    {
        public SaUsbDeviceException(string message) : base(message)
        {
        }
    }
}
