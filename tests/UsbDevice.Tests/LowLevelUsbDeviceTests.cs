/*
 * These tests run LowLevelUsbDevice against a simulated reader on a pseudo-terminal in both
 * directions. Frames written by SendInstruction are checked as the reader's HandleFrames collects
 * them in ReceivedFrames. Bytes pushed with reader.Send are checked as the instructions the device
 * queues. QueueReadingUsbDevice reaches that queue by deriving from the device class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Stubs;
using SPORTident;
using SPORTident.Communication.UsbDevice;
using Xunit;

namespace RENSAVIA.UsbDevice.Tests
{
    public class LowLevelUsbDeviceTests
    {
        /// <summary>
        /// Bounds every wait, so a missing frame or instruction fails the test instead of hanging
        /// it.
        /// </summary>
        private const int WAIT_BOUND_MS = 5000;

        private sealed class QueueReadingUsbDevice : LowLevelUsbDevice
        {
            public QueueReadingUsbDevice(DeviceInfo deviceInfo) : base(deviceInfo)
            {
            }

            public Instruction Take()
            {
                // TryTake returns false after the bound, and the assertion then fails.
                Assert.True(_instructionQueue.TryTake(out Instruction instruction, WAIT_BOUND_MS));
                return instruction;
            }
        }

        [Fact]
        public void SendInstructionWritesTheFrameAndRefusesInvalidInstructions()
        {
            using (var reader = new SmartAccessReader(12345, "0512"))
            using (var device = new LowLevelUsbDevice(new DeviceInfo(DeviceType.COMPort) { DeviceName = reader.PortName }))
            {
                // Sending before Open is refused.
                Assert.Throws<LowLevelUsbDeviceException>(() => device.SendInstruction(0xF0, new byte[] { 0x4D }));

                device.Open();
                device.SendInstruction(0xF0, new byte[] { 0x4D });
                // The reader cuts a frame at FF 02 and takes the length byte plus 7 bytes: 1 + 7 =
                // 8 here.
                Assert.True(reader.ReceivedFrames.TryTake(out byte[] frame, WAIT_BOUND_MS));
                // The wake-up byte, STX, command F0, length 01, data 4D, two CRC bytes 6D 0A, then
                // ETX.
                Assert.Equal(new byte[] { 0xFF, 0x02, 0xF0, 0x01, 0x4D, 0x6D, 0x0A, 0x03 }, frame);

                // Command 0 is refused. So is data of 256 bytes, which a one-byte length field
                // can't hold.
                Assert.Throws<LowLevelUsbDeviceException>(() => device.SendInstruction(0, new byte[] { 0x4D }));
                Assert.Throws<LowLevelUsbDeviceException>(() => device.SendInstruction(0xF0, new byte[256]));
            }
        }

        [Fact]
        public void ReceivedBytesAreQueuedAsInstructions()
        {
            using (var reader = new SmartAccessReader(12345, "0512"))
            using (var device = new QueueReadingUsbDevice(new DeviceInfo(DeviceType.COMPort) { DeviceName = reader.PortName }))
            {
                device.Open();
                // A legacy frame with the DLE-escaped byte 03, a NAK and an extended frame.
                reader.Send(new byte[] { 0x02, 0x46, 0x10, 0x03, 0x41, 0x03, 0x15, 0x02, 0xF0, 0x01, 0x4D, 0x6D, 0x0A, 0x03 });

                // The DLE (10) before the first 03 makes it data, so the data is 03 41 and the
                // next 03 ends the frame.
                Instruction legacy = device.Take();
                Assert.Equal(0x46, legacy.CommandByte);
                Assert.Equal(new byte[] { 0x03, 0x41 }, legacy.Data);
                // The lone 15 is queued as an instruction of its own, with command 0x15.
                Assert.Equal(0x15, device.Take().CommandByte);
                // The reader's frames carry no wake-up byte, unlike the frame that SendInstruction
                // writes.
                Instruction extended = device.Take();
                Assert.Equal(0xF0, extended.CommandByte);
                Assert.Equal(new byte[] { 0x4D }, extended.Data);

                // A frame that arrives in two reads.
                reader.Send(new byte[] { 0x02, 0xF0, 0x01 });
                // The pause makes the halves likely to arrive in separate reads. The device must
                // then keep the partial frame until its end comes.
                Thread.Sleep(500);
                reader.Send(new byte[] { 0x4D, 0x6D, 0x0A, 0x03 });
                Assert.Equal(new byte[] { 0x4D }, device.Take().Data);
            }
        }
    }
}
