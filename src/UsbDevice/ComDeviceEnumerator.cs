/*
 * Lists the present devices of the Windows "Ports" setup class through SetupAPI and the registry,
 * and can remove those that match one USB vendor and product. For each class GUID from
 * GetClassGUIDs, both public methods open a device information set and walk it by index until
 * SetupDiEnumDeviceInfo fails. They destroy the set in a finally block. Per device, helpers read
 * the port name from the device registry key, and the descriptions, friendly name and instance ID
 * through SetupAPI calls into fixed 1024-byte buffers. Strings are decoded as UTF-16 with the
 * two-byte terminator dropped. When reading one device fails, the error is logged and the walk
 * goes on to the next device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using RENSAVIA.UsbDevice.Models;
using Serilog;

namespace RENSAVIA.UsbDevice
{
    internal static class ComDeviceEnumerator
    {
        private const uint DICS_FLAG_GLOBAL = 0x00000001;
        private const uint DIREG_DEV = 0x00000001;
        private const uint KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// Size used for every property and registry buffer. A longer value makes the read fail,
        /// and the read does not truncate it.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// The APIs include the trailing UTF-16 null in the sizes they report, so it is subtracted
        /// before decoding. "COM3" is 4 chars plus null, 10 bytes, of which 8 are decoded.
        /// </summary>
        private const int UTF16_TERMINATOR_SIZE_BYTES = 2;
        
        /// <summary>
        /// Mirrors the native DEVPROPKEY layout, a format GUID plus a property id, and is passed by
        /// reference to SetupDiGetDevicePropertyW.
        /// </summary>
        private struct DevPropKey
        {
            public Guid FmtId;
            public uint Pid;
        }

        /// <summary>
        /// Property key read by GetDeviceBusDescription; it is set once in the static constructor.
        /// </summary>
        private static DevPropKey _devPKeyDeviceBusReportedDeviceDescription;
        
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(
        ref Guid gClass,
        uint iEnumerator,
        uint hParent,
        DiGetClassFlags nFlags
        );

        /// <summary>
        /// Only DIGCF_PRESENT is used here, which limits the sets to devices currently attached.
        /// </summary>
        [Flags]
        private enum DiGetClassFlags : uint
        {
            DIGCF_DEFAULT = DICS_FLAG_GLOBAL,
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            uint memberIndex,
            ref SpDevInfoData deviceInterfaceData);
        
        /// <summary>
        /// Mirrors SP_DEVINFO_DATA. CbSize must hold the struct's marshalled size before each
        /// enumeration call. UIntPtr keeps the reserved field pointer-sized in both 32- and 64-bit
        /// processes.
        /// </summary>
        private struct SpDevInfoData
        {
            public uint CbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;
        }

        [DllImport("Setupapi", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SetupDiOpenDevRegKey(
            IntPtr hDeviceInfoSet,
            ref SpDevInfoData deviceInfoData,
            uint scope,
            uint hwProfile,
            uint parameterRegistryValueKind,
            uint samDesired);

        /// <summary>
        /// Bound to the Unicode entry point, so the value name goes in and data comes back as
        /// UTF-16, matching the Encoding.Unicode decode in GetDeviceName.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            byte[] lpData,
            ref uint lpcbData);
        
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RegCloseKey(
            IntPtr hKey);
        
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiClassGuidsFromName(
            string className,
            ref Guid classGuidArray1stItem,
            uint classGuidArraySize,
            out uint requiredSize);
        
        [DllImport("setupapi.dll")]
        static extern int SetupDiDestroyDeviceInfoList(
            IntPtr deviceInfoSet);

        private enum SPDRP : uint
	    {
		    SPDRP_DEVICEDESC = 0x00000000,
		    SPDRP_FRIENDLYNAME = 0x0000000C,
	    }

        /// <summary>
        /// CharSet.Auto resolves to the wide entry point on Windows, so property buffers come back
        /// as UTF-16.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr deviceInfoSet,
            ref SpDevInfoData deviceInfoData,
            SPDRP property,
            out uint propertyRegDataType,
            byte[] propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDevicePropertyW(
            IntPtr deviceInfoSet,
            [In] ref SpDevInfoData deviceInfoData,
            [In] ref DevPropKey propertyKey,
            out uint propertyType,
            byte[] propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize,
            uint flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceInstanceId(
            IntPtr deviceInfoSet,
            ref SpDevInfoData deviceInfoData,
            StringBuilder deviceInstanceId,
            uint propertyBufferSize,
            out uint requiredSize
        );

        /// <summary>
        /// The in modifier passes the struct by reference, as the native call expects a pointer.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiRemoveDevice(IntPtr deviceInfoSet, in SpDevInfoData deviceInfoData);

        static ComDeviceEnumerator()
        {
            _devPKeyDeviceBusReportedDeviceDescription = new DevPropKey
            {
                FmtId = new Guid(0x540b947e, 0x8b40, 0x45bc, 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2),
                Pid = 4
            };
        }
        
        /// <summary>
        /// Returns one entry per present port device whose name, description and instance ID could
        /// all be read; the bus description and friendly name may be null. It throws when the class
        /// lookup or opening a device set fails.
        /// </summary>
        public static List<ComDeviceInfo> GetAllCOMPorts()
        {
            var comDeviceInfos = new List<ComDeviceInfo>();

            var allClassGuids = GetClassGUIDs("Ports");

            for (int classIndex = 0; classIndex < allClassGuids.Length; classIndex++)
            {
                var deviceInterfaceSet = SetupDiGetClassDevs(ref allClassGuids[classIndex], 0, 0, DiGetClassFlags.DIGCF_PRESENT);

                // A zero handle aborts the whole listing with an exception, not just this class.
                if (deviceInterfaceSet == IntPtr.Zero)
                {
                    throw new Exception("Failed to get device information set for the COM ports");
                }

                try
                {
                    uint deviceIndex = 0;
                    var deviceInfoData = new SpDevInfoData();
                    while (true)
                    {
                        // The API checks CbSize against the struct size on every call, so it is
                        // set again before each index.
                        deviceInfoData.CbSize = (uint) Marshal.SizeOf(typeof(SpDevInfoData));
                        // The walk ends at the first index the API rejects, which normally lies
                        // past the last device.
                        if (!SetupDiEnumDeviceInfo(deviceInterfaceSet, deviceIndex, ref deviceInfoData))
                        {
                            break;
                        }

                        try
                        {
                            // GetDeviceName, GetDeviceDescription and GetDeviceInstanceId throw on
                            // failure, which drops this device; the bus description and friendly
                            // name helpers return null instead.
                            string portName = GetDeviceName(deviceInterfaceSet, deviceInfoData);
                            string deviceDescription = GetDeviceDescription(deviceInterfaceSet, deviceInfoData);
                            string busReportedDeviceDescription = GetDeviceBusDescription(deviceInterfaceSet, deviceInfoData);
                            string friendlyName = GetDeviceFriendlyName(deviceInterfaceSet, deviceInfoData);
                            string instanceId = GetDeviceInstanceId(deviceInterfaceSet, deviceInfoData);

                            ComDeviceInfo comDeviceInfo = new ComDeviceInfo
                            {
                                Name = portName,
                                Description = deviceDescription,
                                BusReportedDeviceDescription = busReportedDeviceDescription,
                                FriendlyName = friendlyName,
                                InstanceId = instanceId
                            };

                            comDeviceInfos.Add(comDeviceInfo);
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Failed to get the device info for a COM device. We will ignore this device. Details: {Exception}", e);
                        }

                        deviceIndex++;
                    }
                }
                finally
                {
                    // Runs even when a property read throws or the loop ends normally.
                    SetupDiDestroyDeviceInfoList(deviceInterfaceSet);
                }
            }

            return comDeviceInfos;
        }

        /// <summary>
        /// Removes every present port device that reports the SA3 bus description. It also removes
        /// a device that reports none but whose instance ID carries the SA3 vendor and product,
        /// such as USB\VID_0483&amp;PID_5740 followed by a serial segment. ConnectedSaDevices uses
        /// the same test when listing SA3 devices, so the two must change together.
        /// </summary>
        public static void UninstallConnectedSa3UsbDeviceComPorts()
        {
            var deviceIdRegex = new Regex($@"USB\\VID_{ConnectedSaDevices.SA3_USB_VID}&PID_{ConnectedSaDevices.SA3_USB_PID}\\(.+)$");
            var allClassGuids = GetClassGUIDs("Ports");

            for (int classIndex = 0; classIndex < allClassGuids.Length; classIndex++)
            {
                var deviceInterfaceSet = SetupDiGetClassDevs(ref allClassGuids[classIndex], 0, 0, DiGetClassFlags.DIGCF_PRESENT);

                if (deviceInterfaceSet == IntPtr.Zero)
                {
                    throw new Exception("Failed to get device information set for the COM ports");
                }

                try
                {
                    uint deviceIndex = 0;
                    var deviceInfoData = new SpDevInfoData();
                    while (true)
                    {
                        deviceInfoData.CbSize = (uint) Marshal.SizeOf(typeof(SpDevInfoData));
                        if (!SetupDiEnumDeviceInfo(deviceInterfaceSet, deviceIndex, ref deviceInfoData))
                        {
                            break;
                        }
                        
                        try
                        {
                            string busReportedDeviceDescription = GetDeviceBusDescription(deviceInterfaceSet, deviceInfoData);
                            string instanceId = GetDeviceInstanceId(deviceInterfaceSet, deviceInfoData);
                            // A missing bus description falls back to the instance ID test; a
                            // present but different description skips the device.
                            if (busReportedDeviceDescription == ConnectedSaDevices.USB_DEVICE_DESCRIPTION_FOR_SA3 ||
                                (busReportedDeviceDescription == null && deviceIdRegex.Match(instanceId).Success))
                            {
                                UninstallComPort(deviceInterfaceSet, deviceInfoData);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(
                                "Failed to uninstall COM for the device of class {ClassGuid}. Details: {Exception}",
                                deviceInfoData.ClassGuid, e);
                        }

                        deviceIndex++;
                    }
                }
                finally
                {
                    SetupDiDestroyDeviceInfoList(deviceInterfaceSet);
                }
            }
        }

        /// <summary>
        /// Removal failure is raised as an exception with the Win32 error code, which the caller
        /// logs before moving on.
        /// </summary>
        private static void UninstallComPort(IntPtr deviceInfoSet, SpDevInfoData devInfoData)
        {
            if (!SetupDiRemoveDevice(deviceInfoSet, devInfoData))
            {
                // GetLastWin32Error gives the removal call's error code because the import is
                // declared with SetLastError = true.
                throw new Exception(
                    $"Could not uninstall COM port, the last system error code is {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Reads the PortName value from the device's hardware registry key, opened with query
        /// access only.
        /// </summary>
        private static string GetDeviceName(IntPtr pDevInfoSet, SpDevInfoData deviceInfoData)
        {
            var hDeviceRegistryKey =
                SetupDiOpenDevRegKey(pDevInfoSet, ref deviceInfoData, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_QUERY_VALUE);
            
            if (hDeviceRegistryKey == IntPtr.Zero)
            {
                throw new Exception("Failed to open a registry key for device-specific configuration information");
            }
            
            var lpData = new byte[BUFFER_SIZE];
            uint lpcbData = (uint)lpData.Length;
            try
            {
                // A nonzero status throws, including a value too large for the buffer; the finally
                // closes the key either way.
                if (RegQueryValueEx(hDeviceRegistryKey, "PortName", 0, out _, lpData, ref lpcbData) != 0)
                {
                    throw new Exception($"Cannot read device name for device of class {deviceInfoData.ClassGuid}");
                }
            }
            finally
            {
                RegCloseKey(hDeviceRegistryKey);
            }

            // lpcbData now holds the bytes written, terminator included, and only the bytes before
            // the terminator are decoded.
            return Encoding.Unicode.GetString(lpData, 0, (int)lpcbData - UTF16_TERMINATOR_SIZE_BYTES);
        }

        private static string GetDeviceDescription(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            byte[] propertyBuffer = new byte[BUFFER_SIZE];
            if (!SetupDiGetDeviceRegistryProperty(hDeviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_DEVICEDESC, out _,
                propertyBuffer, BUFFER_SIZE, out uint requiredSize))
            {
                throw new Exception($"Cannot read device description for device of class {deviceInfoData.ClassGuid}");
            }

            return Encoding.Unicode.GetString(propertyBuffer, 0, (int) requiredSize - UTF16_TERMINATOR_SIZE_BYTES);
        }
        
        /// <summary>
        /// Returns null instead of throwing when the property cannot be read; callers then switch
        /// to the instance ID test.
        /// </summary>
        private static string GetDeviceBusDescription(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            byte[] propertyBuffer = new byte[BUFFER_SIZE];
            if (!SetupDiGetDevicePropertyW(hDeviceInfoSet, ref deviceInfoData,
                ref _devPKeyDeviceBusReportedDeviceDescription, out _, propertyBuffer, BUFFER_SIZE, out uint requiredSize, 0))
            {
                Log.Warning("Cannot read bus provided device description for device of class {ClassGuid}", deviceInfoData.ClassGuid);
                return null;
            }

            // On success requiredSize is the property's full size in bytes, terminator included.
            return Encoding.Unicode.GetString(propertyBuffer, 0, (int) requiredSize - UTF16_TERMINATOR_SIZE_BYTES);
        }

        private static string GetDeviceInstanceId(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            // The builder's capacity of 1024 chars is passed as the buffer size, and the API
            // writes the ID straight into it as text.
            var sb = new StringBuilder(BUFFER_SIZE);
            if (!SetupDiGetDeviceInstanceId(hDeviceInfoSet, ref deviceInfoData, sb, BUFFER_SIZE, out _))
            {
                throw new Exception($"Cannot read InstanceId for device of class {deviceInfoData.ClassGuid}");
            }

            return sb.ToString();
        }
        
        private static string GetDeviceFriendlyName(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            byte[] propertyBuffer = new byte[BUFFER_SIZE];
            if (!SetupDiGetDeviceRegistryProperty(hDeviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_FRIENDLYNAME, out _,
                propertyBuffer, BUFFER_SIZE, out uint requiredSize))
            {
                Log.Warning("Cannot read provided device friendly name for device of class {ClassGuid}", deviceInfoData.ClassGuid);
                return null;
            }

            return Encoding.Unicode.GetString(propertyBuffer, 0, (int) requiredSize - UTF16_TERMINATOR_SIZE_BYTES);
        }

        /// <summary>
        /// Asks for one GUID first. When that call succeeds but requiredSize reports more than one,
        /// the call is repeated with an array of that size; requiredSize 2 allocates two GUIDs and
        /// fills both.
        /// </summary>
        private static Guid[] GetClassGUIDs(string className)
        {
            var guidClasses = new Guid[1];
            if (SetupDiClassGuidsFromName(className, ref guidClasses[0], 1, out uint requiredSize))
            {
                if (1 < requiredSize)
                {
                    guidClasses = new Guid[requiredSize];
                    SetupDiClassGuidsFromName(className, ref guidClasses[0], requiredSize, out requiredSize);
                }
            }
            else
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return guidClasses;
        }
    }
}
