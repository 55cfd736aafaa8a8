/*
 * Card families the reader can be set to, stored as one byte; LfHts is 1.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public enum CardFamily : byte
    {
        LfHts = 1
    }
}
