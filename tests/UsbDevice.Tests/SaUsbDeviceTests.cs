/*
 * These tests run SaUsbDevice over the SA3 COM-port path against a simulated reader whose system
 * memory they inspect. They cover the firmware version read from memory, a firmware download with
 * its progress events and CRC outcome, writing the card family, and waiting for a driver card.
 * OpenSa3 gives each test an opened device, which the test disposes with its using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Models;
using RENSAVIA.UsbDevice.Stubs;
using SPORTident.Communication.UsbDevice;
using Xunit;

namespace RENSAVIA.UsbDevice.Tests
{
    public class SaUsbDeviceTests
    {
        private const int WAIT_BOUND_MS = 5000;

        /// <summary>
        /// It opens the device before returning it, so callers can send at once.
        /// </summary>
        internal static SaUsbDevice OpenSa3(SmartAccessReader reader)
        {
            var device = new SaUsbDevice(new DeviceInfo(DeviceType.COMPort) { DeviceName = reader.PortName });
            device.Open();
            return device;
        }

        [Fact]
        public void NoDeviceInfoMeansNoUsbDevice()
        {
            // A null DeviceInfo is refused in the constructor itself.
            var exception = Assert.Throws<LowLevelUsbDeviceException>(() => new SaUsbDevice(null));
            Assert.Equal("Couldn't detect any USB device.", exception.Message);
        }

        [Fact]
        public void GetFirmwareVersionReadsTheSiSoftwareVersion()
        {
            using (var reader = new SmartAccessReader(12345, "0512"))
            using (var device = OpenSa3(reader))
            {
                Assert.Equal("0512", device.GetFirmwareVersion());
            }
            // A memory that ends 32 bytes after the settings: the reply holds the version but not the Bluetooth parts.
            using (var reader = new SmartAccessReader(12345, "0512", 0x1A0))
            using (var device = OpenSa3(reader))
            {
                // Memory here is 0x1A0 bytes. The reader answers a read past the end with only the
                // bytes up to the end, and the version at 0x18C to 0x18F is still inside that.
                Assert.Equal("0512", device.GetFirmwareVersion());
            }
        }

        [Fact]
        public void DownloadFirmwareSendsTheImageAndReportsTheOutcome()
        {
            string path = Path.GetTempFileName();
            // The 130 bytes vary (value times 7, wrapped to a byte), so a lost or reordered
            // package changes the image.
            byte[] firmware = Enumerable.Range(0, 130).Select(value => (byte)(value * 7)).ToArray();
            File.WriteAllBytes(path, firmware);
            using (var reader = new SmartAccessReader(12345, "0512"))
            using (var device = OpenSa3(reader))
            {
                var states = new List<(DownloadState State, int Percentage)>();
                device.FirmwareDownloaderStateChanged += (sender, state) => states.Add((state.State, state.Percentage));

                device.DownloadFirmware(path);
                // The reader clears its image on package 0 and appends each package's data.
                // Equality therefore shows every package arrived once and in order.
                Assert.Equal(firmware, reader.FirmwareImage);
                Assert.Equal((DownloadState.Success, 100), states.Last());
                Assert.All(states.Take(states.Count - 1), state => Assert.Equal(DownloadState.InProgress, state.State));
                // The percentages never decrease, because sorting them leaves the sequence
                // unchanged.
                Assert.Equal(states.Select(state => state.Percentage).OrderBy(percentage => percentage), states.Select(state => state.Percentage));

                // The reader's image differs from the file just before the image's CRC goes out: it reports a CRC failure.
                states.Clear();
                // This is added beside the recording handler, which keeps recording. Flipping byte
                // 0 makes the reader's CRC-CCITT differ from the CRC sent, so it replies with flag
                // 0 instead of 0x02.
                device.FirmwareDownloaderStateChanged += (sender, state) =>
                {
                    if (state.State == DownloadState.InProgress && state.Percentage == 100)
                    {
                        reader.FirmwareImage[0] ^= 0xFF;
                    }
                };
                device.DownloadFirmware(path);
                Assert.Equal((DownloadState.Error, 100), states.Last());

                File.Delete(path);
                // A missing file throws, and Error is still reported to the handlers.
                Assert.Throws<SaUsbDeviceException>(() => device.DownloadFirmware(path));
                Assert.Equal(DownloadState.Error, states.Last().State);
            }
        }

        [Fact]
        public void SetCardFamilyWritesTheFamilyToSystemMemory()
        {
            using (var reader = new SmartAccessReader(12345, "0512"))
            using (var device = OpenSa3(reader))
            {
                device.SetCardFamily(CardFamily.LfHts);
                // Byte 441 is 0x1B9. The reader's SDATA_WRITE copies the data after the two
                // address bytes to that address, and LfHts arrives there as 1.
                Assert.Equal(1, reader.SystemMemory[441]);
            }
        }

        [Fact]
        public async Task WaitUntilDriverCardIsDetectedIgnoresInvalidCardsAndOtherFamilies()
        {
            using (var reader = new SmartAccessReader(12345, "0512"))
            using (var device = OpenSa3(reader))
            {
                // The wait blocks, so it runs on its own task. The delay lets it start before the
                // cards arrive.
                var wait = Task.Run(() => device.WaitUntilDriverCardIsDetected(CardFamily.LfHts));
                await Task.Delay(500);
                // This id is all zero bytes.
                reader.PresentCard(new byte[8], 1);
                // This id is eight bytes of 0x26.
                reader.PresentCard(Enumerable.Repeat((byte)0x26, 8).ToArray(), 1);
                // This card has a valid id but family 2, not LfHts.
                reader.PresentCard(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 2);
                // None of the three cards ends the wait within 500 ms.
                Assert.NotSame(wait, await Task.WhenAny(wait, Task.Delay(500)));
                reader.PresentCard(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 1);
                Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(WAIT_BOUND_MS)));
                await wait;

                wait = Task.Run(() => device.WaitUntilDriverCardIsDetected(CardFamily.LfHts));
                await Task.Delay(500);
                // The data here is 8 id bytes and the family, or 9 bytes. PresentCard sends 13
                // bytes, because it puts four zero bytes between the id and the family. The device
                // rejects this shorter report.
                reader.SendFrame(0xA8, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 1 });
                Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(WAIT_BOUND_MS)));
                await Assert.ThrowsAsync<SaUsbDeviceException>(() => wait);
            }
        }
    }
}
