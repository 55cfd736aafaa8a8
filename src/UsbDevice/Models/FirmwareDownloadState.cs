/*
 * Firmware download progress: a DownloadState stage plus a percentage, passed to the reader's
 * state-changed event in the example.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public enum DownloadState
    {
        Idle,
        InProgress,
        Success,
        Error
    }

    public class FirmwareDownloadState
    {
        public DownloadState State { get; set; }
        public int Percentage { get; set; }
    }
}
