/*
 * Turns raw bytes read from one of two devices into framed instructions, one byte at a time. Each
 * call appends the new bytes to a per-device backlog and drains all of it. A frame split across
 * reads is therefore finished on a later call, from the state arrays indexed by the device index
 * (0 or 1). Control bytes STX, ETX, DLE and NAK are told apart from payload by three things: the
 * escape flag, whether a frame is open and, for extended commands, the declared length. Each
 * completed frame or bare NAK is added to the returned list in arrival order.
 */
using System;
using System.Collections.Generic;
using SPORTident;

namespace RENSAVIA.UsbDevice
{
    internal static class BufferReader
    {
        private const byte C_FF = 255;

        private const byte C_STX = 2;

        private const byte C_ETX = 3;

        private const byte C_DLE = 16;

        private const byte C_NAK = 21;

        // Parser state, kept between calls: a frame may arrive in more than one read.
        private static readonly List<byte>[] inBuffer = new List<byte>[2]
        {
            new List<byte>(),
            new List<byte>()
        };
        /// <summary>
        /// Data bytes of the frame being built, with escapes removed. Bytes that arrive before any
        /// STX collect here too, and the InitValues call run by STX discards them.
        /// </summary>
        private static readonly List<byte>[] usbInBytes = new List<byte>[2]
        {
            new List<byte>(),
            new List<byte>()
        };
        private static readonly byte[] usbCommandByte = new byte[2];
        private static readonly byte[] usbNumberOfRecord = new byte[2];
        /// <summary>
        /// Set when an unescaped DLE was read, so the next byte is taken as data whatever its
        /// value.
        /// </summary>
        private static readonly bool[] usbIsDlEread = new bool[2];
        private static readonly bool[] usbIsStXread = new bool[2];
        private static readonly bool[] usbIsEtXread = new bool[2];
        private static readonly bool[] usbIsData = new bool[2];
        /// <summary>
        /// True when the command byte marks an extended frame. Inside such a frame DLE and NAK are
        /// data, and ETX is accepted only once the declared length is reached.
        /// </summary>
        private static readonly bool[] usbIsExtended = new bool[2];
        private static readonly int[] usbNakReadCount = new int[2];
        private static readonly ushort[] usbCodeNumber = new ushort[2];
        private static readonly int[] usbRealInByteCount = new int[2];
        /// <summary>
        /// Expected count of stored data bytes for an extended frame, the length byte plus 4. A
        /// value of 0 means no length check.
        /// </summary>
        private static readonly byte[] usbInstructionLen = new byte[2];

        /// <summary>
        /// Returns only the instructions completed during this call; a partial frame yields nothing
        /// yet and stays in the state arrays. A deviceIndex above 1 throws
        /// IndexOutOfRangeException, as every array has two slots. Calls for one device index must
        /// not overlap, because they share these static lists.
        /// </summary>
        internal static List<Instruction> ReadBufferBytewise(byte deviceIndex, byte[] data)
        {
            // Clears the frame under construction but keeps the expected length; ResetCounters
            // clears that after a completed frame.
            void InitValues()
            {
                usbRealInByteCount[deviceIndex] = 0;
                usbInBytes[deviceIndex].Clear();
                usbIsEtXread[deviceIndex] = false;
                usbIsStXread[deviceIndex] = false;
                usbIsDlEread[deviceIndex] = false;
                usbIsData[deviceIndex] = false;
                usbCodeNumber[deviceIndex] = 0;
                usbCommandByte[deviceIndex] = 0;
            }
            void ResetCounters()
            {
                usbNakReadCount[deviceIndex] = 0;
                usbInstructionLen[deviceIndex] = 0;
            }
            List<Instruction> instructions = new List<Instruction>();
            inBuffer[deviceIndex].AddRange(data);
            while (inBuffer != null && inBuffer[deviceIndex].Count != 0)
            {
                // Bytes are taken from the front, so their order within and across calls is kept.
                byte currentByte = inBuffer[deviceIndex][0];
                inBuffer[deviceIndex].RemoveAt(0);
                // The byte after a DLE is data even if it equals a control code. For example, DLE
                // followed by 3 stores 3 and does not end the frame.
                if (usbIsDlEread[deviceIndex])
                {
                    usbIsDlEread[deviceIndex] = false;
                    usbIsData[deviceIndex] = true;
                }
                else
                {
                    usbIsData[deviceIndex] = false;
                    switch (currentByte)
                    {
                    default:
                        usbIsData[deviceIndex] = true;
                        break;
                    case C_FF:
                        usbIsData[deviceIndex] = true;
                        break;
                    // A second STX inside an open frame is payload, not a restart.
                    case C_STX:
                        if (!usbIsStXread[deviceIndex])
                        {
                            InitValues();
                            usbIsStXread[deviceIndex] = true;
                            usbNakReadCount[deviceIndex] = 0;
                            usbIsExtended[deviceIndex] = false;
                        }
                        else
                        {
                            usbIsData[deviceIndex] = true;
                        }
                        break;
                    case C_ETX:
                        // ETX ends the frame only once the expected length is met and, for an
                        // extended frame, only after the command and length bytes are in. For
                        // example, length byte 5 gives an expected 9 data bytes, so an ETX
                        // arriving as the 7th data byte is stored as data.
                        if ((usbInstructionLen[deviceIndex] == 0 || usbRealInByteCount[deviceIndex] >= usbInstructionLen[deviceIndex]) && (!usbIsExtended[deviceIndex] || usbRealInByteCount[deviceIndex] > 1))
                        {
                            usbIsEtXread[deviceIndex] = true;
                        }
                        else
                        {
                            usbIsData[deviceIndex] = true;
                        }
                        break;
                    case C_DLE:
                        if (usbIsExtended[deviceIndex])
                        {
                            usbIsData[deviceIndex] = true;
                        }
                        else
                        {
                            usbIsDlEread[deviceIndex] = true;
                        }
                        break;
                    // A NAK outside an open extended frame is reported on its own and drops any
                    // partial frame.
                    case C_NAK:
                        if (usbIsExtended[deviceIndex] && usbIsStXread[deviceIndex])
                        {
                            usbIsData[deviceIndex] = true;
                            break;
                        }
                        instructions.Add(new Instruction(C_NAK));
                        InitValues();
                        break;
                    }
                }
                if (usbIsData[deviceIndex])
                {
                    switch (usbRealInByteCount[deviceIndex])
                    {
                    case 0:
                        usbCommandByte[deviceIndex] = currentByte;
                        // The frame is extended when the command byte is 2, or at least 128 except
                        // 196.
                        usbIsExtended[deviceIndex] = currentByte == 2 || (currentByte >= 128 && currentByte != 196);
                        break;
                    case 1:
                        usbCodeNumber[deviceIndex] = currentByte;
                        usbNumberOfRecord[deviceIndex] = currentByte;
                        // Only lengths below 252 set the expected size, since 251 + 4 = 255 is the
                        // largest value a byte holds and 252 + 4 would wrap to 0.
                        if (usbIsExtended[deviceIndex] && usbNumberOfRecord[deviceIndex] < 252)
                        {
                            usbInstructionLen[deviceIndex] = (byte)(usbNumberOfRecord[deviceIndex] + 4);
                        }
                        break;
                    default:
                        // In extended frames data bytes 2 and 3 form the code number as high and
                        // low byte; 0x01, 0x2A give 256 + 42 = 298. A high byte above 3 is clamped
                        // to 768 before the low byte is added. Non-extended frames keep the second
                        // byte as the code number.
                        if (usbIsExtended[deviceIndex] && usbRealInByteCount[deviceIndex] < 4)
                        {
                            if (usbRealInByteCount[deviceIndex] == 2)
                            {
                                if (currentByte > 3)
                                {
                                    usbCodeNumber[deviceIndex] = 768;
                                }
                                else
                                {
                                    usbCodeNumber[deviceIndex] = (ushort)(currentByte << 8);
                                }
                            }
                            else if (usbRealInByteCount[deviceIndex] == 3)
                            {
                                usbCodeNumber[deviceIndex] += currentByte;
                            }
                        }
                        break;
                    }
                    usbInBytes[deviceIndex].Add(currentByte);
                    usbRealInByteCount[deviceIndex]++;
                }
                // Without an open frame nothing is emitted, and the loop moves to the next byte.
                if (!usbIsStXread[deviceIndex])
                {
                    continue;
                }
                if (usbIsEtXread[deviceIndex])
                {
                    byte[] crcBytes = null;
                    // The last two stored bytes of an extended frame are taken as its CRC.
                    if (usbIsExtended[deviceIndex])
                    {
                        int byteCount = usbInBytes[deviceIndex].Count;
                        crcBytes = new byte[2]
                        {
                            usbInBytes[deviceIndex][byteCount - 2],
                            usbInBytes[deviceIndex][byteCount - 1]
                        };
                    }
                    byte[] instructionData = null;
                    Instruction instruction = new Instruction(usbCommandByte[deviceIndex]);
                    if (usbIsExtended[deviceIndex] && usbInBytes[deviceIndex] != null)
                    {
                        int byteCount = usbInBytes[deviceIndex].Count;
                        // The payload skips the command and length bytes and leaves out the two
                        // CRC bytes, so 9 stored bytes give 5 payload bytes copied from index 2.
                        byte[] payload = (byteCount > 4) ? new byte[byteCount - 4] : new byte[0];
                        Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 2, payload, 0, payload.Length);
                        instruction = new Instruction(usbCommandByte[deviceIndex], usbNumberOfRecord[deviceIndex], payload, crcBytes);
                    }
                    else if (usbInBytes[deviceIndex] != null)
                    {
                        int byteCount = usbInBytes[deviceIndex].Count;
                        // For a non-extended frame the data is every byte after the command byte,
                        // or null when only the command byte arrived.
                        if (byteCount >= 2)
                        {
                            instructionData = new byte[byteCount - 1];
                            Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 1, instructionData, 0, instructionData.Length);
                        }
                        instruction = new Instruction(usbCommandByte[deviceIndex], instructionData);
                    }
                    instruction.CodeNumber = usbCodeNumber[deviceIndex];
                    // Both resets run before the next byte, so the following frame starts from
                    // empty state.
                    ResetCounters();
                    InitValues();
                    instructions.Add(instruction);
                }
            }
            return instructions;
        }
    }
}
