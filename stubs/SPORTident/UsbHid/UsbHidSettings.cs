// Stand-in for SPORTident's communication library (not served by any registry): the USB HID port's settings and events.
namespace SPORTident.Communication.UsbDevice.UsbHid
{
    public enum UsbHidData
    {
        Chars = 1,
        Eof = 2
    }

    public enum UsbHidParity
    {
        None
    }

    public enum UsbHidStopBits
    {
        One
    }

    public enum UsbHidHandshake
    {
        None
    }
}
