using System;

namespace ObvaRo.HidLib.DFU
{
    /// <summary>
    /// The DFU 1.1 class requests, sent to interface 0 of the bootloader.
    /// </summary>
    internal enum DfuRequest : byte
    {
        DETACH = 0,
        DNLOAD = 1,
        UPLOAD = 2,
        GETSTATUS = 3,
        CLRSTATUS = 4,
        GETSTATE = 5,
        ABORT = 6,
    }

    internal enum DfuState : byte
    {
        APP_IDLE = 0,
        APP_DETACH = 1,
        DFU_IDLE = 2,
        DFU_DNLOAD_SYNC = 3,
        DFU_DNBUSY = 4,
        DFU_DNLOAD_IDLE = 5,
        DFU_MANIFEST_SYNC = 6,
        DFU_MANIFEST = 7,
        DFU_MANIFEST_WAIT_RESET = 8,
        DFU_UPLOAD_IDLE = 9,
        DFU_ERROR = 10,
    }

    internal enum DfuStatus : byte
    {
        OK = 0x00,
        ERR_TARGET = 0x01,
        ERR_FILE = 0x02,
        ERR_WRITE = 0x03,
        ERR_ERASE = 0x04,
        ERR_CHECK_ERASED = 0x05,
        ERR_PROG = 0x06,
        ERR_VERIFY = 0x07,
        ERR_ADDRESS = 0x08,
        ERR_NOTDONE = 0x09,
        ERR_FIRMWARE = 0x0A,
        ERR_VENDOR = 0x0B,
        ERR_USBR = 0x0C,
        ERR_POR = 0x0D,
        ERR_UNKNOWN = 0x0E,
        ERR_STALLEDPKT = 0x0F,
    }

    /// <summary>
    /// The control transfers the updater sends to the bootloader's DFU interface. WinUSB is the
    /// default; FirmwareUpdater.OpenOverride puts another device in its place.
    /// </summary>
    internal interface IDfuDevice : IDisposable
    {
        /// <summary>wTransferSize of the DFU functional descriptor: the most bytes one block carries.</summary>
        int TransferSize { get; }

        /// <summary>Host-to-device class request (bmRequestType 0x21) with wValue and its data.</summary>
        void ControlOut(DfuRequest request, ushort value, byte[] data);

        /// <summary>Device-to-host class request (bmRequestType 0xA1); returns the bytes received.</summary>
        byte[] ControlIn(DfuRequest request, ushort value, int length);
    }
}
