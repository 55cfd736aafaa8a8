// Stand-in for a RENSAVIA SmartAccess reader, which this machine doesn't have; not part of the product.
// It lives on a pseudo-terminal: the library opens the slave side (PortName) as its serial line. It answers
// SDATA_READ and SDATA_WRITE from its system memory (512 bytes unless told otherwise), confirms FIRMWARE_WRITE
// packages and checks the final CRC-CCITT against the image it received, and reports a driver card when told to.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SPORTident.Common;

namespace RENSAVIA.UsbDevice.Stubs
{
    public sealed class SmartAccessReader : IDisposable
    {
        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 0x1;
        private const int POLL_TIMEOUT_MS = 100;
        private const byte C_FF = 0xFF;
        private const byte C_STX = 0x02;
        private const byte C_ETX = 0x03;
        private const byte SDATA_WRITE = 0xB2;
        private const byte SDATA_READ = 0xB3;
        private const byte FIRMWARE_WRITE = 0xB4;
        private const byte DRIVER_CARD_DETECTED = 0xA8;
        private const byte C_CRC_OK = 0x02;
        private const int SYSMEM_SETTINGS = 0x180;
        private const int SYSMEM_SI_SW_VERSION = 0x18C;

        private readonly int _masterFd;
        private readonly int _slaveFd;
        private readonly Thread _readerThread;
        private readonly List<byte> _inBytes = new List<byte>();
        private readonly object _writeLock = new object();
        private volatile bool _disposed;

        public string PortName { get; }

        public byte[] SystemMemory { get; }

        public List<byte> FirmwareImage { get; } = new List<byte>();

        public BlockingCollection<byte[]> ReceivedFrames { get; } = new BlockingCollection<byte[]>();

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, uint count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe nint read(int fd, byte* buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe nint write(int fd, byte* buffer, nint count);

        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        public SmartAccessReader(uint serialNumber, string firmwareVersion, int systemMemorySize = 512)
        {
            SystemMemory = new byte[systemMemorySize];
            BitConverter.GetBytes(serialNumber).CopyTo(SystemMemory, SYSMEM_SETTINGS);
            Encoding.ASCII.GetBytes(firmwareVersion.PadRight(4).Substring(0, 4)).CopyTo(SystemMemory, SYSMEM_SI_SW_VERSION);

            _masterFd = posix_openpt(O_RDWR | O_NOCTTY);
            if (_masterFd < 0 || grantpt(_masterFd) != 0 || unlockpt(_masterFd) != 0)
            {
                throw new InvalidOperationException($"Opening a pseudo-terminal failed, errno {Marshal.GetLastPInvokeError()}.");
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(_masterFd));
            // Holding the slave side open keeps the terminal alive while the library closes and reopens it.
            _slaveFd = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            if (_slaveFd < 0 || tcgetattr(_slaveFd, termios) != 0)
            {
                throw new InvalidOperationException($"Opening {PortName} failed, errno {Marshal.GetLastPInvokeError()}.");
            }
            cfmakeraw(termios);
            tcsetattr(_slaveFd, 0, termios);

            _readerThread = new Thread(ServeLibrary) { IsBackground = true, Name = "SmartAccessReader " + PortName };
            _readerThread.Start();
        }

        public void Dispose()
        {
            _disposed = true;
            _readerThread.Join();
            close(_slaveFd);
            close(_masterFd);
        }

        public unsafe void Send(byte[] bytes)
        {
            lock (_writeLock)
            {
                fixed (byte* buffer = bytes)
                {
                    write(_masterFd, buffer, bytes.Length);
                }
            }
        }

        public void PresentCard(byte[] cardId, byte cardFamily)
        {
            SendFrame(DRIVER_CARD_DETECTED, cardId.Concat(new byte[4]).Append(cardFamily).ToArray());
        }

        private unsafe void ServeLibrary()
        {
            var buffer = new byte[1024];
            var pollFd = new PollFd { Fd = _masterFd, Events = POLLIN };
            while (!_disposed)
            {
                if (poll(ref pollFd, 1, POLL_TIMEOUT_MS) <= 0 || (pollFd.Revents & POLLIN) == 0)
                {
                    continue;
                }
                nint count;
                fixed (byte* bytes = buffer)
                {
                    count = read(_masterFd, bytes, buffer.Length);
                }
                if (count > 0)
                {
                    _inBytes.AddRange(buffer.Take((int)count));
                    HandleFrames();
                }
            }
        }

        // The library's frames: FF 02 cmd len data crc-hi crc-lo 03.
        private void HandleFrames()
        {
            while (true)
            {
                int start = Enumerable.Range(0, Math.Max(0, _inBytes.Count - 1))
                    .FirstOrDefault(index => _inBytes[index] == C_FF && _inBytes[index + 1] == C_STX, -1);
                if (start < 0)
                {
                    return;
                }
                _inBytes.RemoveRange(0, start);
                if (_inBytes.Count < 4 || _inBytes.Count < _inBytes[3] + 7)
                {
                    return;
                }
                byte[] frame = _inBytes.Take(_inBytes[3] + 7).ToArray();
                _inBytes.RemoveRange(0, frame.Length);
                ReceivedFrames.Add(frame);
                HandleInstruction(frame[2], frame.Skip(4).Take(frame[3]).ToArray());
            }
        }

        private void HandleInstruction(byte command, byte[] data)
        {
            int address = data.Length >= 2 ? data[0] | (data[1] << 8) : 0;
            switch (command)
            {
                case SDATA_READ:
                    SendFrame(SDATA_READ, data.Take(2).Concat(SystemMemory.Skip(address).Take(data[2])).ToArray());
                    break;
                case SDATA_WRITE:
                    data.Skip(2).ToArray().CopyTo(SystemMemory, address);
                    SendFrame(SDATA_WRITE, data.Take(2).ToArray());
                    break;
                case FIRMWARE_WRITE:
                    int packageCount = data[2] | (data[3] << 8);
                    if (address < packageCount)
                    {
                        if (address == 0)
                        {
                            FirmwareImage.Clear();
                        }
                        FirmwareImage.AddRange(data.Skip(4));
                        SendFrame(FIRMWARE_WRITE, data.Take(4).ToArray());
                    }
                    else
                    {
                        int crc = (data[4] << 8) | data[5];
                        byte flag = crc == CrcCcitt(FirmwareImage) ? C_CRC_OK : (byte)0;
                        SendFrame(FIRMWARE_WRITE, data.Take(4).Append(flag).ToArray());
                    }
                    break;
            }
        }

        // An extended frame: 02 cmd len data crc-hi crc-lo 03, written in one write.
        public void SendFrame(byte command, byte[] data)
        {
            byte[] crcInput = new[] { command, (byte)data.Length }.Concat(data).ToArray();
            Send(new[] { C_STX }.Concat(crcInput).Concat(Helper.CRC_GetAsByteArray(Helper.Crc(crcInput))).Append(C_ETX).ToArray());
        }

        // CRC-CCITT: polynomial 0x1021, initial value 0xFFFF.
        private static int CrcCcitt(IEnumerable<byte> bytes)
        {
            int crc = 0xFFFF;
            foreach (byte value in bytes)
            {
                crc ^= value << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc << 1) ^ ((crc & 0x8000) != 0 ? 0x1021 : 0)) & 0xFFFF;
                }
            }
            return crc;
        }
    }
}
