/*
 * Computes a 16-bit CRC bit by bit, most significant bit first, with polynomial 0x1021 and start
 * value 0xFFFF. It also splits a CRC into two bytes, high byte first.
 */
namespace RENSAVIA.UsbDevice.Utils
{
    internal static class CrcCcitt
    {
        private const ushort POLYNOMIAL = 0x1021;
        private const ushort INITIAL_VALUE = 0xFFFF;

        internal static ushort GetCrc(byte[] bytes)
        {
            ushort crc = INITIAL_VALUE;
            foreach (byte value in bytes)
            {
                // Each byte is XORed into the top eight bits. The inner loop shifts out one bit at
                // a time and XORs in the polynomial when the bit shifted out was set. An empty
                // array returns 0xFFFF.
                crc ^= (ushort)(value << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ POLYNOMIAL) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        internal static byte[] CRC_GetAsByteArray(ushort crc)
        {
            // For example, 0x29B1 becomes { 0x29, 0xB1 }.
            return new byte[] { (byte)(crc >> 8), (byte)crc };
        }
    }
}
