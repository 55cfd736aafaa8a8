using System;
using RENSAVIA.UsbDevice.Models;
using Serilog;

namespace RENSAVIA.UsbDevice.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            bool firmware = args.Length == 2 && args[0] == "firmware";
            bool uninstall = args.Length == 1 && args[0] == "uninstall";
            // Any argument set that matches neither mode ends here, such as "firmware" alone,
            // whose length is 1.
            if (args.Length > 0 && !firmware && !uninstall)
            {
                Console.WriteLine("Usage: Example [firmware <file> | uninstall]");
                return 1;
            }
            if (uninstall)
            {
                // This runs before enumeration, so the list printed below is taken after this
                // call.
                ConnectedSaDevices.UninstallConnectedSaUsbDeviceComPort();
            }
            var deviceInfos = ConnectedSaDevices.GetConnectedUsbDevices();
            Console.WriteLine($"Connected SmartAccess readers: {deviceInfos.Count}");
            foreach (var deviceInfo in deviceInfos)
            {
                Console.WriteLine($"{deviceInfo.DeviceType} {deviceInfo.DeviceName} {deviceInfo.DeviceSerial}");
            }
            // Uninstall mode stops after the listing and never opens a reader.
            if (uninstall)
            {
                return 0;
            }

            var firstDeviceInfo = ConnectedSaDevices.GetFirstConnectedSaUsbDevice();
            if (firstDeviceInfo == null)
            {
                Console.WriteLine("No SmartAccess reader connected.");
                return 1;
            }
            try
            {
                // The using block disposes the reader on every exit path, including exceptions
                // caught below.
                using (var reader = new SaUsbDevice(firstDeviceInfo))
                {
                    reader.Open();
                    Console.WriteLine($"Firmware version: {reader.GetFirmwareVersion()}");
                    if (firmware)
                    {
                        // The handler is attached before DownloadFirmware, so states raised during
                        // the download reach the console.
                        reader.FirmwareDownloaderStateChanged += (sender, state) => Console.WriteLine($"Firmware download: {state.State} {state.Percentage}%");
                        reader.DownloadFirmware(args[1]);
                    }
                    reader.SetCardFamily(CardFamily.LfHts);
                    Console.WriteLine($"Waiting for a driver card of the family {CardFamily.LfHts}...");
                    reader.WaitUntilDriverCardIsDetected(CardFamily.LfHts);
                    Console.WriteLine("Driver card detected.");
                }
            }
            catch (Exception e)
            {
                // A failure in open, version read, download or wait ends here with exit code 1.
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
