/*
 * Finds SmartAccess USB devices of two kinds and joins them into one list, HID devices first. The
 * HID devices are those whose product ID is one of two values. The port devices come from
 * ComDeviceEnumerator and count as SA3 when their bus-reported description equals the SA3 text. A
 * port device with no such description still counts when its instance ID carries the SA3 vendor
 * and product IDs. The serial number is taken from the last segment of the instance ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RENSAVIA.UsbDevice.Models;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;
using Serilog;

namespace RENSAVIA.UsbDevice
{
    public static class ConnectedSaDevices
    {
        private const ushort PRODUCT_ID_RENSAVIA_HID = 35017;
        private const ushort PRODUCT_ID_SILABS = 60032;
        
        internal const string SA3_USB_VID = "0483";
        internal const string SA3_USB_PID = "5740";
        internal const string USB_DEVICE_DESCRIPTION_FOR_SA3 = "SmartAccess Virtual ComPort";

        /// <summary>
        /// When several devices are present only the first is returned, which is an HID device if
        /// any exists. Returns null when none is found.
        /// </summary>
        public static DeviceInfo GetFirstConnectedSaUsbDevice()
        {
            var devices = GetConnectedUsbDevices();
            if (devices.Count > 1)
            {
                Log.Warning("We will connect to the first device only.");
            }
            if (devices.Count > 0)
            {
                return devices[0];
            }

            return null;
        }

        public static List<DeviceInfo> GetConnectedUsbDevices()
        {
            Log.Debug("Searching for available SmartAccess USB devices.");
            var sa2UsbDevices = GetSa2UsbDevices();
            var sa3UsbDevices = GetConnectedSa3UsbDevices();

            var deviceInfos = sa2UsbDevices.Concat(sa3UsbDevices).ToList();
            Log.Debug("Found {DeviceCount} SmartAccess USB devices connected to the computer.", deviceInfos.Count);
            
            return deviceInfos;
        }

        public static void UninstallConnectedSaUsbDeviceComPort()
        {
            ComDeviceEnumerator.UninstallConnectedSa3UsbDeviceComPorts();
        }

        private static List<DeviceInfo> GetSa2UsbDevices()
        {
            return UsbHidDevice.GetDevices()
                .Where(deviceInfo => deviceInfo.DeviceInstancePath.Pid == PRODUCT_ID_RENSAVIA_HID || deviceInfo.DeviceInstancePath.Pid == PRODUCT_ID_SILABS)
                .ToList();
        }

        private static List<DeviceInfo> GetConnectedSa3UsbDevices()
        {
            var deviceIdRegex = new Regex($@"USB\\VID_{SA3_USB_VID}&PID_{SA3_USB_PID}\\(.+)$");
            return ComDeviceEnumerator
                .GetAllCOMPorts()
                .Where(comPort =>
                    comPort.BusReportedDeviceDescription == USB_DEVICE_DESCRIPTION_FOR_SA3 ||
                    (comPort.BusReportedDeviceDescription == null && deviceIdRegex.Match(comPort.InstanceId).Success)
                )
                .Select(comPort => GetSa3UsbDeviceInfo(comPort))
                .ToList();
        }

        private static string GetUsbSerialNumberFromDeviceId(string deviceId)
        {
            // Captures everything after the VID and PID segment, so USB\VID_0483&PID_5740\ABC123
            // gives ABC123. Returns null when the ID does not match.
            var deviceIdRegex = new Regex(@"USB\\VID_[0-9a-fA-F]{4}&PID_[0-9a-fA-F]{4}\\(.+)$");
            Match deviceIdMatch = deviceIdRegex.Match(deviceId);
            if (deviceIdMatch.Success)
            {
                return deviceIdMatch.Groups[1].Value;
            }

            return null;
        }

        private static DeviceInfo GetSa3UsbDeviceInfo(ComDeviceInfo comDeviceInfo)
        {
            // The port name becomes the device name, and the full instance ID becomes the instance
            // path.
            return new DeviceInfo(DeviceType.COMPort)
            {
                DeviceName = comDeviceInfo.Name,
                DeviceSerial = GetUsbSerialNumberFromDeviceId(comDeviceInfo.InstanceId),
                DeviceInstancePath = new DeviceInstancePath()
                {
                    InstancePath = comDeviceInfo.InstanceId
                }
            };
        }
    }
}
