using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRo.HidLib.DFU
{
    /// <summary>
    /// Shown to the user as it is, so its message says what went wrong and what to do.
    /// </summary>
    public class FirmwareUpdateException : Exception
    {
        public FirmwareUpdateException(string message) : base(message) { }
    }

    /// <summary>
    /// Flashes a firmware image through the STM32 system bootloader (a DfuSe device, USB 0483:DF11)
    /// that the wheel restarts into after EnterDfu.
    /// </summary>
    public static class FirmwareUpdater
    {
        public enum BootloaderStatus
        {
            NotFound,
            /// <summary>The bootloader is there, but Windows has no WinUSB driver bound to it.</summary>
            NoDriver,
            Ready,
        }

        /// <summary>The application image starts at the beginning of the internal flash.</summary>
        private const uint FlashBase = 0x08000000;

        // DfuSe commands, sent as the data of a DNLOAD to block 0.
        private const byte DfuseSetAddress = 0x21;
        private const byte DfuseErase = 0x41;

        /// <summary>
        /// Replaces the WinUSB lookup of the bootloader: returns its DFU interface, or null when
        /// there is none.
        /// </summary>
        internal static Func<IDfuDevice> OpenOverride { get; set; }

        private static IDfuDevice Open(out BootloaderStatus status)
        {
            if (OpenOverride == null)
                return WinUsbDfuDevice.Open(out status);

            var device = OpenOverride();
            status = device != null ? BootloaderStatus.Ready : BootloaderStatus.NotFound;
            return device;
        }

        /// <summary>
        /// Polls every 500 ms until the bootloader is there (Ready, or NoDriver without a WinUSB
        /// driver) or the time is up (NotFound). Never throws.
        /// </summary>
        public static async Task<BootloaderStatus> WaitForBootloaderAsync(TimeSpan timeout)
        {
            int attempts = Math.Max(1, (int)(timeout.TotalMilliseconds / 500));
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    using (Open(out var status))
                    {
                        if (status != BootloaderStatus.NotFound)
                            return status;
                    }
                }
                catch { /* still enumerating, or no USB API on this system */ }
                await Task.Delay(500);
            }
            return BootloaderStatus.NotFound;
        }

        /// <summary>
        /// Erases the flash, writes binFile at 0x08000000, reads it back to verify, then leaves DFU
        /// so the wheel restarts into the new firmware. Each step is reported through log.
        /// </summary>
        public static Task FlashAsync(string binFile, Action<string> log) => Task.Run(() => Flash(binFile, log));

        private static void Flash(string binFile, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(binFile) || !File.Exists(binFile))
                throw new FirmwareUpdateException($"The firmware file \"{binFile}\" was not found.");
            byte[] image = File.ReadAllBytes(binFile);
            if (image.Length == 0)
                throw new FirmwareUpdateException($"The firmware file \"{Path.GetFileName(binFile)}\" is empty.");

            using (IDfuDevice device = Open(out var status))
            {
                if (device == null)
                    throw new FirmwareUpdateException(status == BootloaderStatus.NoDriver
                        ? "The bootloader has no WinUSB driver. Install the STM32 bootloader driver (or assign WinUSB with Zadig) and retry."
                        : "The bootloader wasn't found. Unplug the wheel, plug it back in, and retry.");

                int blockSize = device.TransferSize;
                int blockCount = (image.Length + blockSize - 1) / blockSize;
                log($"Bootloader ready; {image.Length} bytes to write in {blockCount} blocks of {blockSize}.");
                EnterIdle(device);

                log("Erasing the flash…");
                Download(device, 0, new byte[] { DfuseErase }, "erasing the flash");

                log($"Writing at 0x{FlashBase:X8}…");
                SetAddress(device, FlashBase);
                for (int block = 0; block < blockCount; block++)
                    Download(device, (ushort)(block + 2), Block(image, block, blockSize), $"writing block {block}");

                log("Verifying…");
                SetAddress(device, FlashBase);
                // UPLOAD starts from dfuIDLE.
                device.ControlOut(DfuRequest.ABORT, 0, Array.Empty<byte>());
                for (int block = 0; block < blockCount; block++)
                {
                    byte[] expected = Block(image, block, blockSize);
                    byte[] read = device.ControlIn(DfuRequest.UPLOAD, (ushort)(block + 2), expected.Length);
                    for (int i = 0; i < expected.Length; i++)
                    {
                        if (i >= read.Length || read[i] != expected[i])
                            throw new FirmwareUpdateException($"Verification failed at 0x{FlashBase + block * blockSize + i:X8}: the flash doesn't hold the written firmware. Retry the update.");
                    }
                }
                device.ControlOut(DfuRequest.ABORT, 0, Array.Empty<byte>());
                log("Firmware written and verified.");

                log("Leaving the bootloader…");
                SetAddress(device, FlashBase);
                device.ControlOut(DfuRequest.DNLOAD, 0, Array.Empty<byte>());
                // The bootloader manifests and resets; it may drop off the bus before it answers.
                try { GetStatus(device); } catch { }
            }
        }

        private static byte[] Block(byte[] image, int block, int blockSize)
        {
            int offset = block * blockSize;
            var data = new byte[Math.Min(blockSize, image.Length - offset)];
            Array.Copy(image, offset, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// A bootloader left in an error or transfer state by an earlier attempt is brought back to
        /// dfuIDLE.
        /// </summary>
        private static void EnterIdle(IDfuDevice device)
        {
            var (_, state, _) = GetStatus(device);
            if (state == DfuState.DFU_ERROR)
                device.ControlOut(DfuRequest.CLRSTATUS, 0, Array.Empty<byte>());
            else if (state != DfuState.DFU_IDLE)
                device.ControlOut(DfuRequest.ABORT, 0, Array.Empty<byte>());

            (_, state, _) = GetStatus(device);
            if (state != DfuState.DFU_IDLE)
                throw new FirmwareUpdateException($"The bootloader didn't become ready (state {state}). Unplug the wheel, plug it back in, and retry.");
        }

        private static void SetAddress(IDfuDevice device, uint address) =>
            Download(device, 0, new byte[] { DfuseSetAddress, (byte)address, (byte)(address >> 8), (byte)(address >> 16), (byte)(address >> 24) },
                $"setting the address 0x{address:X8}");

        /// <summary>
        /// Sends one DNLOAD block, then polls GETSTATUS, waiting the poll timeout the device asks
        /// for, until the block is done.
        /// </summary>
        private static void Download(IDfuDevice device, ushort block, byte[] data, string what)
        {
            device.ControlOut(DfuRequest.DNLOAD, block, data);
            while (true)
            {
                var (status, state, pollMs) = GetStatus(device);
                if (status != DfuStatus.OK || state == DfuState.DFU_ERROR)
                    throw new FirmwareUpdateException($"The bootloader reported {status} while {what}. Retry the update.");
                if (state == DfuState.DFU_DNLOAD_IDLE)
                    return;
                Thread.Sleep(pollMs);
            }
        }

        /// <summary>GETSTATUS: bStatus, bwPollTimeout (3 bytes LE), bState, iString.</summary>
        private static (DfuStatus Status, DfuState State, int PollMs) GetStatus(IDfuDevice device)
        {
            byte[] r = device.ControlIn(DfuRequest.GETSTATUS, 0, 6);
            if (r.Length < 6)
                throw new FirmwareUpdateException("The bootloader gave no status. Unplug the wheel, plug it back in, and retry.");
            return ((DfuStatus)r[0], (DfuState)r[4], r[1] | (r[2] << 8) | (r[3] << 16));
        }
    }
}
