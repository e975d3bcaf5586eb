/*
 * Tests the firmware updater by pointing FirmwareUpdater.OpenOverride at a factory that returns a
 * StandInDfuBootloader, then flashing a 2500-byte random image that the constructor writes to a
 * temp file. xUnit builds a new instance for each test, and Dispose clears the override and
 * deletes the image, so no test leaves an override behind for the next. The success test reads the
 * bootloader's Flash afterwards to check the written image, the erased byte after it, the manifest
 * and the log; the failure test swaps the factory to get a missing file, an empty file, no device,
 * an out-of-range image and corrupted writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ObvaRo.Cube.StandIns;
using ObvaRo.HidLib.DFU;
using Xunit;

namespace ObvaRo.Cube.Tests
{
    // FirmwareUpdater.OpenOverride is process-wide; only this class sets it.
    public class DfuTests : IDisposable
    {
        private readonly string _image = Path.GetTempFileName();

        public DfuTests()
        {
            // The fixed seed makes the image the same on every run; with 1024-byte transfers its
            // 2500 bytes take three blocks (1024 + 1024 + 452), which is what the log check for "3
            // blocks" expects.
            var data = new byte[2500];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(_image, data);
        }

        public void Dispose()
        {
            FirmwareUpdater.OpenOverride = null;
            File.Delete(_image);
        }

        [Fact]
        public async Task FlashAsync_WritesVerifiesAndLeaves()
        {
            var bootloader = new StandInDfuBootloader(flashSize: 8192, transferSize: 1024);
            // The factory returns the same instance on every open, so the test can still inspect
            // its Flash after the updater has closed it.
            FirmwareUpdater.OpenOverride = () => bootloader;
            var log = new List<string>();

            Assert.Equal(FirmwareUpdater.BootloaderStatus.Ready, await FirmwareUpdater.WaitForBootloaderAsync(TimeSpan.FromSeconds(1)));
            await FirmwareUpdater.FlashAsync(_image, log.Add);

            byte[] image = File.ReadAllBytes(_image);
            Assert.Equal(image, new ArraySegment<byte>(bootloader.Flash, 0, image.Length));
            // Offset 2500 is the first byte past the image in the 8192-byte flash; finding it
            // still at 0xFF shows nothing was programmed past the image there.
            Assert.Equal(0xFF, bootloader.Flash[image.Length]);
            Assert.True(bootloader.Manifested);
            string text = string.Join("\n", log);
            Assert.Contains("Erasing", text);
            Assert.Contains("3 blocks", text);
            Assert.Contains("verified", text);
        }

        [Fact]
        public async Task FlashAsync_Failures_ThrowFirmwareUpdateException()
        {
            FirmwareUpdater.OpenOverride = () => new StandInDfuBootloader();
            await Assert.ThrowsAsync<FirmwareUpdateException>(() => FirmwareUpdater.FlashAsync(_image + ".missing", _ => { }));
            File.WriteAllBytes(_image + ".empty", new byte[0]);
            await Assert.ThrowsAsync<FirmwareUpdateException>(() => FirmwareUpdater.FlashAsync(_image + ".empty", _ => { }));
            File.Delete(_image + ".empty");

            FirmwareUpdater.OpenOverride = () => null;
            var notFound = await Assert.ThrowsAsync<FirmwareUpdateException>(() => FirmwareUpdater.FlashAsync(_image, _ => { }));
            Assert.Contains("wasn't found", notFound.Message);

            // The image runs past the end of a 2 KB flash: the bootloader answers ERR_ADDRESS.
            FirmwareUpdater.OpenOverride = () => new StandInDfuBootloader(flashSize: 2048);
            var address = await Assert.ThrowsAsync<FirmwareUpdateException>(() => FirmwareUpdater.FlashAsync(_image, _ => { }));
            Assert.Contains("ERR_ADDRESS", address.Message);

            // CorruptWrites flips bit 0 of the first byte of every programmed block, and the first
            // block starts at the flash base, so verification finds its first mismatch at
            // 0x08000000.
            FirmwareUpdater.OpenOverride = () => new StandInDfuBootloader { CorruptWrites = true };
            var verify = await Assert.ThrowsAsync<FirmwareUpdateException>(() => FirmwareUpdater.FlashAsync(_image, _ => { }));
            Assert.Contains("Verification failed at 0x08000000", verify.Message);
        }

        [Fact]
        public async Task WaitForBootloader_WithoutWinUsb_IsNotFound()
        {
            FirmwareUpdater.OpenOverride = null;
            Assert.Equal(FirmwareUpdater.BootloaderStatus.NotFound, await FirmwareUpdater.WaitForBootloaderAsync(TimeSpan.FromMilliseconds(600)));
        }
    }
}
