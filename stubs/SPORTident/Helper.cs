// Stand-in for SPORTident's communication library (not served by any registry): the CRC of the SPORTident protocol.
namespace SPORTident.Common
{
    public static class Helper
    {
        private const ushort CRC_POLYNOMIAL = 0x8005;

        public static ushort Crc(byte[] data)
        {
            if (data == null || data.Length < 2)
            {
                return 0;
            }
            ushort crc = (ushort)((data[0] << 8) | data[1]);
            if (data.Length == 2)
            {
                return crc;
            }
            // The words after the first one; an odd last byte is padded with 0, an even count is followed by a zero word.
            for (int index = 2; index <= data.Length; index += 2)
            {
                int high = index < data.Length ? data[index] : 0;
                int low = index + 1 < data.Length ? data[index + 1] : 0;
                ushort word = (ushort)((high << 8) | low);
                for (int bit = 0; bit < 16; bit++)
                {
                    bool carry = (crc & 0x8000) != 0;
                    crc = (ushort)((crc << 1) | (word >> 15));
                    if (carry)
                    {
                        crc ^= CRC_POLYNOMIAL;
                    }
                    word = (ushort)(word << 1);
                }
            }
            return crc;
        }

        public static byte[] CRC_GetAsByteArray(ushort crc)
        {
            return new byte[] { (byte)(crc >> 8), (byte)crc };
        }

        public static bool ArraysEqual(byte[] first, byte[] second)
        {
            if (first == null || second == null || first.Length != second.Length)
            {
                return first == second;
            }
            for (int index = 0; index < first.Length; index++)
            {
                if (first[index] != second[index])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
