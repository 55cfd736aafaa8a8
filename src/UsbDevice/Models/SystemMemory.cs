/*
 * Plain holder of device identity and version values. Some versions appear both as text and as a
 * number, as with SiSwVersion beside SiSwVersionValue. The Bt hardware and software parts are each
 * split into a base and an extension number.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public class SystemMemory
    {
        public uint SerialNumber { get; set; }
        public string ProductionWeek { get; set; }
        public string SiHwVersion { get; set; }
        public string SiSwVersion { get; set; }
        public int SiSwVersionValue { get; set; }
        public int BtHwPartBase { get; set; }
        public int BtHwPartExtension { get; set; }
        public string BtHwPartText { get; set; }
        public string BtHwVersion { get; set; }
        public int BtSwPartBase { get; set; }
        public int BtSwPartExtension { get; set; }
        public string BtSwVersion { get; set; }
    }
}
