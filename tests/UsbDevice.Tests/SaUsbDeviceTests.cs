using RENSAVIA.UsbDevice.Exceptions;
using Xunit;

namespace RENSAVIA.UsbDevice.Tests
{
    public class SaUsbDeviceTests
    {
        [Fact]
        public void NoDeviceInfoMeansNoUsbDevice()
        {
            var exception = Assert.Throws<LowLevelUsbDeviceException>(() => new SaUsbDevice(null));
            Assert.Equal("Couldn't detect any USB device.", exception.Message);
        }
    }
}
