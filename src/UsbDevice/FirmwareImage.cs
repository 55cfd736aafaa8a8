/*
 * Loads a firmware file of at most 65535 bytes and cuts it into numbered packages of a fixed size
 * for transfer. GetNextFirmwarePackage returns a 4-byte header of package index and package count
 * in machine byte order, followed by that slice of the image. Asked for the index equal to the
 * count, it returns the header and a CRC over the whole image instead. Every slice handed out is
 * appended to a running copy, so that copy's CRC can be logged beside the file's at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Utils;
using Serilog;

namespace RENSAVIA.UsbDevice
{
    internal sealed class FirmwareImage
    {
        private byte[] _bytes;
        private readonly byte _packageSize;
        /// <summary>
        /// Running copy of the slices returned; it is used only for the CRC in the final debug log.
        /// </summary>
        private List<byte> _sentFirmwareBytes;

        public ushort NumberOfPackages { get; private set; }

        /// <summary>
        /// The package size is stored before the file is read because the package count is derived
        /// from it. A size of 0 makes that division throw.
        /// </summary>
        public FirmwareImage(string fileAbsolutePath, byte packageSize)
        {
            _packageSize = packageSize;
            ReadFirmwareImage(fileAbsolutePath);
            _sentFirmwareBytes = new List<byte>();
        }

        /// <summary>
        /// Indexes 0 to NumberOfPackages - 1 return data and NumberOfPackages returns the CRC.
        /// Requesting a slice twice adds it twice to the running copy.
        /// </summary>
        public List<byte> GetNextFirmwarePackage(ushort packageIndex)
        {
            List<byte> packageBytes = new List<byte>();
            
            packageBytes.AddRange(BitConverter.GetBytes(packageIndex));
            packageBytes.AddRange(BitConverter.GetBytes(NumberOfPackages));

            if (packageIndex == NumberOfPackages)
            {
                Log.Debug("Original binary CRC: {OriginalCRC}, transfered data CRC: {TransferedCRC}",
                    BitConverter.ToString(CrcCcitt.CRC_GetAsByteArray(CrcCcitt.GetCrc(_bytes))), CrcCcitt.CRC_GetAsByteArray(CrcCcitt.GetCrc(_sentFirmwareBytes.ToArray())));
                
                packageBytes.AddRange(CrcCcitt.CRC_GetAsByteArray(CrcCcitt.GetCrc(_bytes)));
            }
            else
            {
                // The last slice may be shorter: with 1000 bytes and size 64, index 15 starts at
                // 960 and copies 40 bytes.
                if (packageIndex * _packageSize + _packageSize >= _bytes.Length)
                {
                    var lastPacketBuffer = new byte[_bytes.Length - packageIndex * _packageSize];
                    Array.ConstrainedCopy(_bytes, packageIndex * _packageSize, lastPacketBuffer, 0, lastPacketBuffer.Length);
                    
                    _sentFirmwareBytes.AddRange(lastPacketBuffer);
                    
                    packageBytes.AddRange(lastPacketBuffer);
                }
                else
                {
                    var buffer = new byte[_packageSize];
                    Array.ConstrainedCopy(_bytes,  packageIndex * _packageSize, buffer, 0, _packageSize);
                    
                    _sentFirmwareBytes.AddRange(buffer);
                    
                    packageBytes.AddRange(buffer);
                }
            }

            return packageBytes;
        }

        private void ReadFirmwareImage(string fileAbsolutePath)
        {
            if (!File.Exists(fileAbsolutePath)) {
                Log.Error("The firmware file at {Path} could not be found.", fileAbsolutePath);
                throw new SaUsbDeviceException("The firmware file at " + fileAbsolutePath + " could not be found.");
            }
            
            FileInfo fileInfo = new FileInfo(fileAbsolutePath);
            long length;
            try
            {
                length = fileInfo.Length;
            }
            catch (Exception e)
            {
                Log.Error("Getting the size of the firmware file at {Path} failed. {Exception}", fileAbsolutePath, e);
                throw new SaUsbDeviceException("Getting the size of the firmware file at " + fileAbsolutePath + " failed.");
            }

            // Keeps the byte count, and so the package count, within a ushort.
            if (length > ushort.MaxValue)
            {
                Log.Error("The firmware file at {Path} is larger than {MaxValue} bytes.", fileAbsolutePath, ushort.MaxValue);
                throw new SaUsbDeviceException($"The firmware file at {fileAbsolutePath} is larger than {ushort.MaxValue} bytes.");
            }
            // Rounds up so a partial final slice gets its own package; 1000 bytes with size 64
            // gives 16.
            NumberOfPackages = (ushort) Math.Ceiling((decimal) length / _packageSize);

            try
            {
                _bytes = File.ReadAllBytes(fileAbsolutePath);
            }
            catch (Exception e)
            {
                Log.Error("Reading the firmware file at {Path} failed. {Exception}", fileAbsolutePath, e);
                throw new SaUsbDeviceException("Reading the firmware file at " + fileAbsolutePath + " failed.");
            }
        }
    }
}
