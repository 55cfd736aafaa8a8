// Stand-in for a RENSAVIA SmartAccess reader, run as a program; not part of the product. It plugs itself in as an
// SA3 COM port (setupapi-ports.txt) or an SA2 HID reader (usbhid-devices.txt) in the working directory, prints its
// port, presents a card for each line "<id as 16 hex digits> <family>" on standard input, and unplugs itself when
// standard input ends.
using System;
using System.IO;
using System.Linq;

namespace RENSAVIA.UsbDevice.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "sa3" && args[0] != "sa2"))
            {
                Console.Error.WriteLine("Usage: SmartAccessReader sa3|sa2 <serial> <firmware version>");
                return 1;
            }
            string serial = args[1];
            using (var reader = new SmartAccessReader(uint.Parse(serial), args[2]))
            {
                string listFile = args[0] == "sa3" ? "setupapi-ports.txt" : "usbhid-devices.txt";
                string listLine = args[0] == "sa3"
                    ? $"{reader.PortName}|SmartAccess Virtual ComPort|SmartAccess Virtual ComPort|SmartAccess Virtual ComPort ({reader.PortName})|USB\\VID_0483&PID_5740\\{serial}"
                    : $"35017 {serial} {reader.PortName}";
                File.AppendAllLines(listFile, new[] { listLine });
                Console.WriteLine(reader.PortName);
                string cardLine;
                while ((cardLine = Console.ReadLine()) != null)
                {
                    string[] fields = cardLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length == 2 && fields[0].Length == 16 && fields[0].All(Uri.IsHexDigit) && byte.TryParse(fields[1], out byte cardFamily))
                    {
                        reader.PresentCard(Convert.FromHexString(fields[0]), cardFamily);
                    }
                    else
                    {
                        Console.Error.WriteLine("A card line is: <id as 16 hex digits> <family>");
                    }
                }
                File.WriteAllLines(listFile, File.ReadAllLines(listFile).Where(line => line != listLine));
            }
            return 0;
        }
    }
}
