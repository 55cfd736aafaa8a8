/*
 * Turns an SDATA_READ reply for the settings block into a SystemMemory record. GetSystemMemory
 * returns null unless the command byte is SDATA_READ and the first two data bytes, low byte first,
 * equal SYSMEM_SETTINGS. ParseSystemMemory fills fields in offset order and stops at the first
 * field the data is too short for, leaving the rest at defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPORTident;
using SPORTident.Common;
using RENSAVIA.UsbDevice.Models;

namespace RENSAVIA.UsbDevice
{
    internal static class SystemMemoryReader
    {
        internal static readonly byte SDATA_READ = 0xB3;
        internal static UInt16 SYSMEM_SETTINGS = 0x180;

        internal static SystemMemory GetSystemMemory(Instruction instruction)
        {
            if (instruction.CommandByte != SDATA_READ)
            {
                return null;
            }
            ushort address = (ushort)((instruction.Data[1] << 8) + instruction.Data[0]);
            if (address != SYSMEM_SETTINGS)
            {
                return null;
            }
            return ParseSystemMemory(instruction.Data);
        }

        /// <summary>
        /// Offsets count from the start of the reply data, so bytes 0 and 1 are the address; bytes
        /// 12-13 and 30-33 are skipped. Example: 20 bytes fill the serial number, production week
        /// and both versions, then stop before the Bluetooth fields, which need 30.
        /// </summary>
        private static SystemMemory ParseSystemMemory(IReadOnlyList<byte> data)
        {
            SystemMemory systemMemory = new SystemMemory();

            if (data == null || data.Count < 6)
            {
                return systemMemory;
            }
            // BitConverter reads the four bytes in machine byte order.
            systemMemory.SerialNumber = BitConverter.ToUInt32(new byte[] { data[2], data[3], data[4], data[5] }, 0);
            if (data.Count < 10)
            {
                return systemMemory;
            }
            // The bytes are read in reverse, 9 down to 6; four 0xFF bytes are stored as an empty
            // string instead.
            systemMemory.ProductionWeek = Encoding.Default.GetString(new byte[] { data[9], data[8], data[7], data[6] });
            if (data[6] == 0xFF && data[7] == 0xFF && data[8] == 0xFF && data[9] == 0xFF)
            {
                systemMemory.ProductionWeek = string.Empty;
            }
            if (data.Count < 14)
            {
                return systemMemory;
            }
            systemMemory.SiHwVersion = Encoding.Default.GetString(new byte[] { data[10], data[11] }).Trim('\0', ' ').ToLower();

            if (data.Count < 18)
            {
                return systemMemory;
            }
            systemMemory.SiSwVersion = Encoding.Default.GetString(new byte[] { data[14], data[15], data[16], data[17] }).Trim('\0', ' ').ToLower();
            // TryParse leaves 0 when the trimmed text is not an integer, so SiSwVersionValue is 0
            // for such versions.
            int.TryParse(systemMemory.SiSwVersion, out int siSwVersion);
            systemMemory.SiSwVersionValue = siSwVersion;
            if (data.Count < 30)
            {
                return systemMemory;
            }
            systemMemory.BtHwPartBase = BitConverter.ToInt32(new byte[] { data[18], data[19], data[20], data[21] }, 0);
            systemMemory.BtHwPartExtension = BitConverter.ToInt32(new byte[] { data[22], data[23], data[24], data[25] }, 0);
            systemMemory.BtHwPartText = Encoding.Default.GetString(new byte[] { data[26], data[27], data[28], data[29] }).Trim('\0', ' ').ToUpper();
            systemMemory.BtHwVersion = systemMemory.BtHwPartBase + "-" + systemMemory.BtHwPartExtension + " " + systemMemory.BtHwPartText;
            if (data.Count < 42)
            {
                return systemMemory;
            }
            systemMemory.BtSwPartBase = BitConverter.ToInt32(new byte[] { data[34], data[35], data[36], data[37] }, 0);
            systemMemory.BtSwPartExtension = BitConverter.ToInt32(new byte[] { data[38], data[39], data[40], data[41] }, 0);
            systemMemory.BtSwVersion = systemMemory.BtSwPartBase + "-" + systemMemory.BtSwPartExtension;

            return systemMemory;
        }
    }
}
