// Stand-in for SPORTident's communication library (not served by any registry): an instruction of the SPORTident protocol.
using System.Collections.Generic;

namespace SPORTident
{
    public class Instruction
    {
        private const byte C_FF = 0xFF;
        private const byte C_STX = 0x02;
        private const byte C_ETX = 0x03;

        private readonly byte[] _crc;

        public byte CommandByte { get; }

        public byte[] Data { get; }

        public uint CodeNumber { get; set; }

        public Instruction(byte command) : this(command, null)
        {
        }

        public Instruction(byte command, byte[] data)
        {
            CommandByte = command;
            Data = data ?? new byte[0];
        }

        public Instruction(byte command, byte length, byte[] data, byte[] crc) : this(command, data)
        {
            _crc = crc;
        }

        public byte[] GetCompleteInstruction(bool withWakeUpByte)
        {
            var bytes = new List<byte>();
            if (withWakeUpByte)
            {
                bytes.Add(C_FF);
            }
            bytes.Add(C_STX);
            bytes.Add(CommandByte);
            if (_crc != null)
            {
                bytes.Add((byte)Data.Length);
            }
            bytes.AddRange(Data);
            if (_crc != null)
            {
                bytes.AddRange(_crc);
            }
            bytes.Add(C_ETX);
            return bytes.ToArray();
        }
    }
}
