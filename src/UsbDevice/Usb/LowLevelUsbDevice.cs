/*
 * Frames outgoing commands for a reader and parses the incoming byte stream back into Instruction
 * objects, which callers take from a shared InstructionQueue. SendInstruction writes FF, STX,
 * command, length, data, a two-byte CRC and ETX through the UsbDevice from UsbDeviceFactory.
 * Received bytes are read under a lock in the data-received handler and fed to
 * GetInstructionsFromBuffer. That method is a byte-at-a-time state machine whose state lives in
 * the per-device arrays, so a frame split across reads is still assembled. Each finished frame,
 * and each NAK outside an extended frame, is queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENSAVIA.UsbDevice.Exceptions;
using SPORTident;
using SPORTident.Common;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;
using Serilog;

namespace RENSAVIA.UsbDevice
{
    public class LowLevelUsbDevice : IDisposable
    {
        /// <summary>
        /// FF is sent before STX. STX and ETX delimit a frame. DLE escapes the next byte in base
        /// frames. A NAK outside an extended frame becomes its own instruction.
        /// </summary>
        private const byte C_FF = 0xFF;
        private const byte C_STX = 0x02;
        private const byte C_ETX = 0x03;
        private const byte C_DLE = 0x10;
        private const byte C_NAK = 0x15;

        private readonly UsbDevice _usbDevice;
        protected readonly InstructionQueue _instructionQueue;
        // Parser state, kept between reads: a frame may arrive in more than one read.
        // Variables designated to USB HID instructions
        // in the case of second device.
        private readonly List<byte>[] usbRawBytes = { new List<byte>(), new List<byte>() };
        private readonly List<byte>[] usbInBytes = { new List<byte>(), new List<byte>() };
        /// <summary>
        /// usbCommandByte holds the first stored byte of the current frame and usbNumberOfRecord
        /// the second, which in extended frames is the data length.
        /// </summary>
        private readonly byte[] usbCommandByte = new byte[2];
        private readonly byte[] usbNumberOfRecord = new byte[2];
        // Flags for communication states
        private readonly bool[] usbIsDlEread = new bool[2];
        private readonly bool[] usbIsStXread = new bool[2];
        private readonly bool[] usbIsEtXread = new bool[2];
        private readonly bool[] usbIsData = new bool[2];
        private readonly bool[] usbIsExtended = new bool[2];
        // Counters
        private readonly int[] usbNakReadCount = new int[2];
        /// <summary>
        /// usbCodeNumber is built from the second to fourth stored bytes and copied to
        /// Instruction.CodeNumber. usbRealInByteCount counts stored bytes. usbInstructionLen is the
        /// expected byte count of an extended frame, or 0 when unknown.
        /// </summary>
        private readonly ushort[] usbCodeNumber = new ushort[2];
        private readonly int[] usbRealInByteCount = new int[2];
        private readonly byte[] usbInstructionLen = new byte[2];

        public bool IsOpen => _usbDevice.IsOpen;

        public LowLevelUsbDevice(DeviceInfo deviceInfo)
        {
            _usbDevice = UsbDeviceFactory.Create(deviceInfo);
            if (_usbDevice == null)
            {
                throw new LowLevelUsbDeviceException("Couldn't detect any USB device.");
            }
            _instructionQueue = new InstructionQueue();
            _usbDevice.DataReceived += HandleUsbDeviceDataReceived;
        }

        public virtual void Dispose()
        {
            _usbDevice.DataReceived -= HandleUsbDeviceDataReceived;
            _usbDevice.Dispose();
        }

        public void Open()
        {
            _usbDevice.Open();
        }

        public void Close()
        {
            _usbDevice.Close();
        }

        /// <summary>
        /// Checks run in order: the port must be open, the command non-zero, and data at most 255
        /// bytes, since the length is one byte; null data is sent as length 0. Example: command
        /// 0xB3 with three data bytes gives FF 02 B3 03 d1 d2 d3 c1 c2 03, with the CRC over B3 03
        /// d1 d2 d3.
        /// </summary>
        public void SendInstruction(byte commandByte, ICollection<byte> data, string description = "")
        {
            if (_usbDevice.IsOpen == false)
            {
                throw new LowLevelUsbDeviceException($"Failed to send the instruction with the description: {description}." +
                   $" USB device port is not open.");
            }
            List<byte> l_uisSerialCmd = new List<byte>();
            if (commandByte == 0)
            {
                Log.Error("Failed to send the instruction. Command byte is 0.");
                throw new LowLevelUsbDeviceException("Failed to send the instruction. Command byte is 0.");
            }
            if (data != null && data.Count > 255)
            {
                Log.Error("Instruction data count {Count} is bigger than 255.", data.Count);
                throw new LowLevelUsbDeviceException($"Failed to the the instruction. Data count {data.Count} is bigger than 255.");
            }
            byte[] lbaStart = new byte[] { C_FF, C_STX };
            byte[] lbaEnd = new byte[] { C_ETX };
            byte lubDataLen = data == null ? (byte)0 : (byte)data.Count;
            List<byte> crcData = new List<byte>() { commandByte, lubDataLen };
            if (data != null && data.Count > 0)
            {
                crcData.AddRange(data);
            }
            byte[] lbaCRC = Helper.CRC_GetAsByteArray(Helper.Crc(crcData.ToArray()));
            l_uisSerialCmd.AddRange(lbaStart);
            l_uisSerialCmd.Add(commandByte);
            l_uisSerialCmd.Add(lubDataLen);
            if (data != null && data.Count > 0)
            {
                l_uisSerialCmd.AddRange(data);
            }
            l_uisSerialCmd.AddRange(lbaCRC);
            l_uisSerialCmd.AddRange(lbaEnd);
            Log.Debug("Serial data prepared for instruction {Description}.", description);
            LowLevelUsbDevice.SendSerialCmdEx(_usbDevice, l_uisSerialCmd.ToArray());
        }

        /// <summary>
        /// Logs the frame as hex, then replaces any Write exception with a
        /// LowLevelUsbDeviceException carrying the hex frame.
        /// </summary>
        private static void SendSerialCmdEx(UsbDevice usbDevice, byte[] data)
        {
            Log.Debug("OUT: {Data}", BitConverter.ToString(data));
            try
            {
                usbDevice.Write(data, 0, data.Length);
            }
            catch (Exception l_excException)
            {
                Log.Error("Serial data {Data} send failed. {Exception}", BitConverter.ToString(data), l_excException);
                throw new LowLevelUsbDeviceException($"Serial data {BitConverter.ToString(data)} send failed.");
            }
        }

        /// <summary>
        /// The lock lets one handler call at a time change the parser state. Bytes that do not yet
        /// complete a frame stay in that state and join the next read. Failures are logged and
        /// rethrown to the event source.
        /// </summary>
        private void HandleUsbDeviceDataReceived(object sender, UsbHidData e)
        {
            try
            {
                lock (usbInBytes)
                {
                    var numOfBytes = _usbDevice.BytesToRead;
                    var buffer = new byte[numOfBytes];
                    _usbDevice.Read(buffer, 0, numOfBytes);
                    foreach (var instruction in GetInstructionsFromBuffer(buffer))
                    {
                        Log.Debug("IN: {Data}", BitConverter.ToString(instruction.GetCompleteInstruction(false)));
                        _instructionQueue.TryAdd(instruction);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Processing the data received from the USB device failed. {Exception}", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Only slot 0 of the per-device arrays is used here. Each byte is classified as data or as
        /// a control byte that changes frame state. Data bytes are stored, and the first four also
        /// set the command, extended flag, expected length and code number. A frame is emitted once
        /// both STX and ETX are seen.
        /// </summary>
        private List<Instruction> GetInstructionsFromBuffer(byte[] data)
        {
            var deviceIndex = 0;
            // secondary supplementary methods not returning  a complex datatype
            void InitValues()
            {
                usbRealInByteCount[deviceIndex] = 0;
                usbInBytes[deviceIndex].Clear();
                usbIsEtXread[deviceIndex] = false;
                usbIsStXread[deviceIndex] = false;
                usbIsDlEread[deviceIndex] = false;
                usbIsData[deviceIndex] = false;
                usbCodeNumber[deviceIndex] = 0;
                usbCommandByte[deviceIndex] = 0x00;
            }

            void ResetCounters()
            {
                usbNakReadCount[deviceIndex] = 0;
                usbInstructionLen[deviceIndex] = 0x00;
            }

            // complex function, iterating all read USB bytes
            List<Instruction> lInstructions = new List<Instruction>();
            usbRawBytes[deviceIndex].AddRange(data);
            // The loop consumes every raw byte, so between calls a partial frame survives only in
            // usbInBytes and the flags.
            while (true)
            {
                if (usbRawBytes == null || usbRawBytes[deviceIndex].Count == 0)
                {
                    break;
                }
                byte lubByte = usbRawBytes[deviceIndex][0];
                usbRawBytes[deviceIndex].RemoveAt(0);
                // A byte after a DLE is data even when it equals a control value, which lets base
                // frames carry 0x02, 0x03, 0x10, 0x15 or 0xFF as payload.
                if (usbIsDlEread[deviceIndex])
                {
                    usbIsDlEread[deviceIndex] = false;
                    usbIsData[deviceIndex] = true;
                }
                else
                {
                    // communication monitoring
                    usbIsData[deviceIndex] = false;
                    switch (lubByte)
                    {
                        case C_FF:
                            {
                                // The FF sent before an STX is stored here but discarded when the
                                // STX branch calls InitValues.
                                usbIsData[deviceIndex] = true;
                                break;
                            }
                        case C_STX:
                            {
                                // Restart of communication
                                if (usbIsStXread[deviceIndex])
                                {
                                    usbIsData[deviceIndex] = true;
                                }
                                else
                                {
                                    InitValues();
                                    usbIsStXread[deviceIndex] = true;
                                    usbNakReadCount[deviceIndex] = 0;
                                    usbIsExtended[deviceIndex] = false;
                                }
                                break;
                            }
                        case C_ETX:
                            {
                                // ETX ends the frame only when the expected length is unknown or
                                // reached and, for extended frames, at least two bytes are stored;
                                // otherwise it is payload. Example: length byte 6 expects 10 bytes
                                // (command, length, six data, two CRC), so an 03 at count 5 is
                                // data and the ETX at count 10 ends the frame.
                                if ((usbInstructionLen[deviceIndex] == 0 | usbRealInByteCount[deviceIndex] >= usbInstructionLen[deviceIndex])
                                    & (!usbIsExtended[deviceIndex] | usbRealInByteCount[deviceIndex] > 1))
                                {
                                    usbIsEtXread[deviceIndex] = true;
                                }
                                else
                                {
                                    usbIsData[deviceIndex] = true;
                                }
                                break;
                            }
                        case C_DLE:
                            {
                                if (usbIsExtended[deviceIndex])
                                {
                                    usbIsData[deviceIndex] = true;
                                }
                                else
                                {
                                    usbIsDlEread[deviceIndex] = true;
                                }
                                break;
                            }
                        case C_NAK:
                            {
                                // Communication fault
                                if (usbIsExtended[deviceIndex] & usbIsStXread[deviceIndex])
                                {
                                    usbIsData[deviceIndex] = true;
                                }
                                else
                                {
                                    // Device asking for instructions
                                    lInstructions.Add(new Instruction(C_NAK));
                                    InitValues();
                                }
                                break;
                            }
                        default:
                            {
                                usbIsData[deviceIndex] = true;
                                break;
                            }
                    }
                }
                if (usbIsData[deviceIndex])
                {
                    switch (usbRealInByteCount[deviceIndex])
                    {
                        case 0:
                            {
                                usbCommandByte[deviceIndex] = lubByte;
                                // Extended when the command is 0x02 or at least 0x80, except 0xC4.
                                // Example: 0xB3 is extended, 0x53 and 0xC4 are not.
                                usbIsExtended[deviceIndex] = lubByte == 0x02 | (lubByte >= 0x80 & !(lubByte == 0xc4));
                                break;
                            }
                        case 1:
                            {
                                usbCodeNumber[deviceIndex] = lubByte;
                                usbNumberOfRecord[deviceIndex] = lubByte;
                                // A length below 0xFC gives an expected length of that value plus
                                // 4, so 0x06 gives 10; for larger values usbInstructionLen is not
                                // set here.
                                if (usbIsExtended[deviceIndex] && usbNumberOfRecord[deviceIndex] < 0xfc)
                                {
                                    usbInstructionLen[deviceIndex] = (byte)(usbNumberOfRecord[deviceIndex] + 4);
                                }
                                break;
                            }
                        default:
                            {
                                // In extended frames the third and fourth bytes form usbCodeNumber
                                // as high and low byte, with a high byte above 0x03 replaced by
                                // 0x300. Example: 01 2C gives 0x012C, 05 2C gives 0x032C.
                                if (usbIsExtended[deviceIndex] && usbRealInByteCount[deviceIndex] < 4)
                                {
                                    switch (usbRealInByteCount[deviceIndex])
                                    {
                                        case 2:
                                            {
                                                if (lubByte > 0x03)
                                                {
                                                    usbCodeNumber[deviceIndex] = 0x300;
                                                }
                                                else
                                                {
                                                    usbCodeNumber[deviceIndex] = (ushort)(lubByte << 8);
                                                }
                                                break;
                                            }
                                        case 3:
                                            {
                                                usbCodeNumber[deviceIndex] += lubByte;
                                                break;
                                            }
                                    }
                                }
                                break;
                            }
                    }
                    usbInBytes[deviceIndex].Add(lubByte);
                    usbRealInByteCount[deviceIndex]++;
                }
                // Finish reading of the instruction
                if (usbIsStXread[deviceIndex] && usbIsEtXread[deviceIndex])
                {
                    byte[] crcBytes = null;
                    Instruction lInstruction;
                    // The last two stored bytes are the CRC and the bytes between length and CRC
                    // are the data; five or fewer stored... fewer than five stored bytes give
                    // empty data. Example: 10 stored bytes give six data bytes copied from index
                    // 2.
                    if (usbIsExtended[deviceIndex])
                    {
                        int byteCount = usbInBytes[deviceIndex].Count;
                        crcBytes = new byte[2];
                        crcBytes[0] = usbInBytes[deviceIndex][byteCount - 2];
                        crcBytes[1] = usbInBytes[deviceIndex][byteCount - 1];
                    }
                    byte[] instrData = null;
                    lInstruction = new Instruction(usbCommandByte[deviceIndex]);
                    if (usbIsExtended[deviceIndex] && usbInBytes[deviceIndex] != null)
                    {
                        int byteCount = usbInBytes[deviceIndex].Count;
                        instrData = new byte[byteCount <= 4 ? 0 : byteCount - 4];
                        Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 2, instrData, 0, instrData.Length);
                        lInstruction = new Instruction(usbCommandByte[deviceIndex], usbNumberOfRecord[deviceIndex], instrData, crcBytes);
                    }
                    else
                    {
                        // A base frame's data is every stored byte after the command, or null when
                        // at most the command byte was stored.
                        if (usbInBytes[deviceIndex] != null)
                        {
                            int byteCount = usbInBytes[deviceIndex].Count;
                            if (byteCount >= 2)
                            {
                                instrData = new byte[byteCount - 1];
                                Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 1, instrData, 0, instrData.Length);
                            }
                            lInstruction = new Instruction(usbCommandByte[deviceIndex], instrData);
                        }
                    }
                    lInstruction.CodeNumber = usbCodeNumber[deviceIndex];
                    ResetCounters();
                    InitValues();
                    lInstructions.Add(lInstruction);
                }
            }
            return lInstructions;
        }
    }
}
