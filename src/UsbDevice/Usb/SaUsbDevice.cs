/*
 * Runs request-and-reply exchanges with a reader on top of LowLevelUsbDevice. Each public method
 * clears the shared instruction queue, sends an instruction where needed, and waits up to 1500 ms
 * per reply from the queue. It can read the firmware version from the settings block, write the
 * card family, wait for a card-detected report of a given family, or download a firmware image in
 * 52-byte packages with per-block confirmation. Download progress is kept in one
 * FirmwareDownloadState raised through FirmwareDownloaderStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Models;
using SPORTident;
using SPORTident.Common;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;
using Serilog;

namespace RENSAVIA.UsbDevice
{
    public sealed class SaUsbDevice : LowLevelUsbDevice
    {
        internal const byte FIRMWARE_UPDATE_PACKAGE_SIZE = 52;
        internal const byte C_CRC_OK = 0x02;
        internal const byte FIRMWARE_WRITE = 0xB4;
        internal const byte SDATA_WRITE = 0xB2;
        internal const byte DRIVER_CARD_DETECTED = 0xA8;
        private const int DEVICE_REPLY_TIMEOUT_MS = 1500;
        private const ushort SYSMEM_CURRENT_CARD_FAMILY = 441;

        public event EventHandler<FirmwareDownloadState> FirmwareDownloaderStateChanged;

        /// <summary>
        /// The same instance is updated and passed to every handler, so a kept reference sees later
        /// changes; its state also stops DownloadFirmware from starting while one is in progress.
        /// </summary>
        private readonly FirmwareDownloadState _firmwareDownloaderState = new FirmwareDownloadState()
        {
            State = DownloadState.Idle,
            Percentage = 0
        };

        public SaUsbDevice(DeviceInfo deviceInfo) : base(deviceInfo)
        {
        }

        /// <summary>
        /// Clearing first keeps an older reply from being taken as the answer. The request is the
        /// settings address from BitConverter.GetBytes, two bytes in machine byte order, followed
        /// by 0x40. The first reply within the timeout is parsed by SystemMemoryReader and its
        /// software version returned.
        /// </summary>
        public string GetFirmwareVersion()
        {
            _instructionQueue.Clear();
            List<byte> l_ubaSysMemData = new List<byte>();
            l_ubaSysMemData.AddRange(BitConverter.GetBytes(SystemMemoryReader.SYSMEM_SETTINGS));
            l_ubaSysMemData.Add(0x40);
            SendInstruction(SystemMemoryReader.SDATA_READ, l_ubaSysMemData.ToArray(), "Read system memory.");
            if (_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS))
            {
                var systemMemory = SystemMemoryReader.GetSystemMemory(instruction);
                return systemMemory.SiSwVersion;
            }

            throw new SaUsbDeviceException($"Failed to get the firmware version. Did not receive any instruction from the reader for {DEVICE_REPLY_TIMEOUT_MS} ms.");
        }

        public void DownloadFirmware(string fileAbsolutePath)
        {
            if (_firmwareDownloaderState.State == DownloadState.InProgress)
            {
                Log.Information("There is already an ongoing firmware download process.");
                return;
            }
            try
            {
                OnDownloaderStateChanged(DownloadState.InProgress, 0);
                _instructionQueue.Clear();
                // Blocks run from 0 through NumberOfPackages inclusive, so NumberOfPackages + 1
                // packages are sent. Progress is raised before each send. Example:
                // NumberOfPackages 9 gives 10 packages and reports 10, 20, up to 100 percent.
                ushort blockNumber = 0;
                FirmwareImage firmwareImage = new FirmwareImage(fileAbsolutePath, FIRMWARE_UPDATE_PACKAGE_SIZE);
                byte crcFlag = 0;
                while (blockNumber <= firmwareImage.NumberOfPackages)
                {
                    var data = firmwareImage.GetNextFirmwarePackage(blockNumber);
                    blockNumber++;
                    OnDownloaderStateChanged(DownloadState.InProgress, blockNumber * 100 / (firmwareImage.NumberOfPackages + 1));
                    SendInstruction(FIRMWARE_WRITE, data.ToArray(), $"Write firmware: " + $"Sent package {blockNumber}/{firmwareImage.NumberOfPackages}");
                    if (_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS) == false)
                    {
                        throw new SaUsbDeviceException($"Did not receive any instruction from the reader for {DEVICE_REPLY_TIMEOUT_MS} ms. " +
                                                    $"Aborting firmware download.");
                    }
                    // Each reply must be FIRMWARE_WRITE, and its first two data bytes, low byte
                    // first, must echo the block just sent; blockNumber is already incremented,
                    // hence blockNumber-1.
                    if (instruction.CommandByte != FIRMWARE_WRITE)
                    {
                        throw new SaUsbDeviceException(
                             $"Unexpected instruction received: {instruction.CommandByte}");
                    }
                    ushort confirmedBlockNumber = (ushort)((instruction.Data[1] << 8) + instruction.Data[0]);
                    if (confirmedBlockNumber != blockNumber-1)
                    {
                        Log.Error(
                         "Got instruction FIRMWARE_WRITE, expected confirmation for block {ExpectedBlock}," +
                            "but received confirmation for block {ReceivedBlock}. Aborting!",
                            string.Format("0x{0:X4}", blockNumber-1), string.Format("0x{0:X4}", confirmedBlockNumber));
                        throw new SaUsbDeviceException($"Got instruction FIRMWARE_WRITE, expected confirmation for block {string.Format("0x{0:X4}", blockNumber-1)}," +
                            $"but received confirmation for block {string.Format("0x{0:X4}", confirmedBlockNumber)}. Aborting!");
                    }
                    // Only the reply to the last block carries the result, taken from its fifth
                    // data byte and compared with C_CRC_OK below.
                    if (blockNumber > firmwareImage.NumberOfPackages)
                    {
                        crcFlag = instruction.Data[4];
                    }
                }
                // A CRC failure sets the Error state without throwing, whereas timeouts and wrong
                // replies set Error and rethrow through the catch.
                if (crcFlag != C_CRC_OK)
                {
                    Log.Error($"Got instruction FIRMWARE_WRITE, Last block send, reader replied CRC fail." +
                        $"Seems like the firmware was NOT loaded successfully.");
                    OnDownloaderStateChanged(DownloadState.Error, 100);
                }
                else
                {
                    Log.Information($"Got instruction FIRMWARE_WRITE, Last block send, reader replied CRC ok." +
                        $"Seems like the firmware was loaded successfully.");
                    OnDownloaderStateChanged(DownloadState.Success, 100);
                }
            }
            catch (Exception ex)
            {
                // This overload keeps the last percentage, so listeners see how far the download
                // got.
                OnDownloaderStateChanged(DownloadState.Error);
                throw ex;
            }

        }

        private void OnDownloaderStateChanged(DownloadState state, int percentage)
        {
            _firmwareDownloaderState.State = state;
            _firmwareDownloaderState.Percentage = percentage;
            FirmwareDownloaderStateChanged?.Invoke(this, _firmwareDownloaderState);
        }

        private void OnDownloaderStateChanged(DownloadState state)
        {
            _firmwareDownloaderState.State = state;
            FirmwareDownloaderStateChanged?.Invoke(this, _firmwareDownloaderState);
        }

        /// <summary>
        /// The payload is the two-byte memory address from BitConverter plus the family byte,
        /// written with SDATA_WRITE. The reply must be SDATA_WRITE echoing that address in its
        /// first two data bytes, low byte first. A timeout and a reply with another command byte
        /// both reach the else branch.
        /// </summary>
        public void SetCardFamily(CardFamily cardFamily)
        {
            _instructionQueue.Clear();
            List<byte> payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes(SYSMEM_CURRENT_CARD_FAMILY));
            payload.Add((byte)cardFamily);
            SendInstruction(SDATA_WRITE, payload.ToArray(),
                    $"Write card family {cardFamily}");
            if (_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS) && instruction.CommandByte == SDATA_WRITE)
            {
                ushort cardFamilySysMem = (ushort)((instruction.Data[1] << 8) + instruction.Data[0]);
                if (cardFamilySysMem != SYSMEM_CURRENT_CARD_FAMILY)
                {
                    throw new SaUsbDeviceException(
                         $"USB :: Failed to set the card family {cardFamily}. Got instruction SDATA_WRITE," +
                        $" expected memory from block {string.Format("0x{0:X2}", SYSMEM_CURRENT_CARD_FAMILY)}," +
                        $" but received memory from block {string.Format("0x{0:X2}", cardFamilySysMem)}.");
                }
                Log.Debug("USB :: Device card family set successfully: {CardFamily}", cardFamily);
            }
            else
            {
                throw new SaUsbDeviceException($"Failed to set the card family {cardFamily}. Did not receive any instruction from the reader for {DEVICE_REPLY_TIMEOUT_MS} ms.");
            }
        }

        /// <summary>
        /// Only reports arriving after the call count. A wait without any instruction just starts
        /// the next, so the method returns only on a matching card or throws. Other command bytes
        /// and IDs rejected by IsValidCardId are skipped.
        /// </summary>
        public void WaitUntilDriverCardIsDetected(CardFamily cardFamily)
        {
            _instructionQueue.Clear();
            while (true)
            {
                if (_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS))
                {
                    if (instruction.CommandByte != DRIVER_CARD_DETECTED)
                    {
                        continue;
                    }
                    // An 8-byte payload has no family byte, so the detected family stays 0 and
                    // matches only a family of value 0; a 13-byte payload carries it in byte 12.
                    // Other lengths throw.
                    if (instruction.Data.Length != 8 && instruction.Data.Length != 13)
                    {
                        throw new SaUsbDeviceException(
                             $"Failed to detect the card family {cardFamily}. Got instruction CARD_DETECTED, expected 8 or 13 bytes payload," +
                            $"but received {instruction.Data.Length} bytes.");
                    }
                    byte[] cardId = new byte[8];
                    byte detectedCardFamilyByte = 0;
                    Array.ConstrainedCopy(instruction.Data, 0, cardId, 0, 8);
                    if (instruction.Data.Length == 13)
                    {
                        detectedCardFamilyByte = instruction.Data[12];
                    }
                    if (IsValidCardId(cardFamily, cardId) == false)
                    {
                        continue;
                    }
                    if (detectedCardFamilyByte == (byte)cardFamily)
                    {
                        break;
                    }
                    else
                    {
                        Log.Debug("Invalid card family detected. Detected card family byte is {DetectedCardFamilyByte} however," +
                        "expected card family byte is {ExpectedCardFamilyByte}. Ignoring.",
                            detectedCardFamilyByte, (byte)cardFamily);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects three fixed ID patterns, the third only for LfHts; any other ID passes, and the
        /// caller checks the family separately.
        /// </summary>
        private static bool IsValidCardId(CardFamily cardFamily, byte[] cardIdBytes)
        {
            var emptyCardId = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            if (Helper.ArraysEqual(emptyCardId, cardIdBytes))
            {
                Log.Debug("Empty card id received 00-00-00-00-00-00-00-00, ignoring");
                return false;
            }

            // SRR
            var invalidSrrCardId = new byte[] { 0x26, 0x26, 0x26, 0x26, 0x26, 0x26, 0x26, 0x26 };
            if (Helper.ArraysEqual(invalidSrrCardId, cardIdBytes))
            {
                Log.Debug("Invalid card id 26-26-26-26-26-26-26-26 received, ignoring");
                return false;
            }
            // SRR Long
            if (cardFamily == CardFamily.LfHts)
            {
                var invalidSrrLongCardId = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x00 };
                if (Helper.ArraysEqual(invalidSrrLongCardId, cardIdBytes))
                {
                    Log.Debug("Invalid card id FF-FF-FF-FF-00-00-00-00 received, ignoring");
                    return false;
                }
            }
            return true;
        }
    }
}
