using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObvaRo.HidLib.DFU;
using ObvaRo.HidLib.Devices;
using ObvaRo.SimHub.CubeDeviceExtension.Helpers;
using ObvaRo.SimHub.CubeDeviceExtension.Hid;
using Microsoft.Win32;
using Newtonsoft.Json;
using PropertyChanged;

namespace ObvaRo.SimHub.CubeDeviceExtension
{
    // The device's entry on the "About" panel: identity, connection state and the
    // firmware update workflow.
    public class DeviceInfoSettings : INotifyPropertyChanged
    {
        public DeviceInfoSettings()
        {
            // Logic fields default to CubeWheel.Instance and DefaultFirmwareCatalog.Instance;
            // UpdateSettings() only resets the placeholders while Wheel.Hid is null, so no wheel needed.
            UpdateSettings();
        }

        // Test seam — supply the device + catalog directly.  Internal so the test
        // project's InternalsVisibleTo access can construct it without a wheel handle.
        internal DeviceInfoSettings(CubeWheel wheel, IFirmwareCatalog catalog)
        {
            Wheel = wheel;
            Catalog = catalog;
            UpdateSettings();
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The attribute makes each Wheel assignment also raise PropertyChanged for RefreshCommand,
        /// so bindings re-read it.
        /// </summary>
        [JsonIgnore, AlsoNotifyFor(nameof(RefreshCommand))] public CubeWheel Wheel { get; set; } = CubeWheel.Instance;
        [JsonIgnore] internal IFirmwareCatalog Catalog { get; set; } = DefaultFirmwareCatalog.Instance;
        [JsonIgnore] public PluginUpdateService PluginUpdate { get; } = PluginUpdateService.Instance;

        // SimHub plugin version — this assembly's version (Major.Minor.Build).
        // Static per load, hence no notification.
        [JsonIgnore] public string PluginVersion { get; } = GetPluginVersion();

        /// <summary>
        /// Raw device version on the 100x scale. 0 means no usable reading: not connected, HID v1,
        /// or a non-integer reply.
        /// </summary>
        [JsonIgnore] private int _deviceVersionInt;
        [JsonIgnore] private int _checkGeneration;   // numbers each update check; the newest one counts

        internal static string GetPluginVersion()
        {
            Version v = typeof(DeviceInfoSettings).Assembly.GetName().Version;
            return v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        // When the stashed tag matches the running firmware, show the tag the user
        // downloaded in its original form ("v0.36", "0.36-testfix"); otherwise render
        // the raw value on the 100x scale.  A value of 0 or below shows the raw string.
        // e.g. 36 + installed tag "v0.36" => "0.36"; 600 + installed tag "v0.36" => "6.00".
        internal static string FormatFirmwareVersion(int deviceInt, string rawVersion, string installedTag)
        {
            // 0 or below covers an unparseable reply, so the device's own text is shown unchanged
            // rather than as "0.00".
            if (deviceInt <= 0) return rawVersion;
            // The stashed tag is used only when it parses to the running version, so a tag from an
            // earlier install never relabels a different build.
            if (!string.IsNullOrWhiteSpace(installedTag) &&
                FwVersion.TryParseTag(installedTag, out int tagInt) && tagInt == deviceInt)
                return installedTag.Trim().TrimStart('v', 'V');
            return FwVersion.Format(deviceInt);
        }

        public void UpdateSettings()
        {
            try
            {
                ICubeHidDevice device = Wheel.Hid;
                if (device == null)
                {
                    // Reset to placeholders; the Refresh button re-queries on demand.
                    Model = DeviceName = FirmwareVersion = SerialNumber = UsbName = "—";
                    ConnectionStatus = "Not connected";
                    _deviceVersionInt = 0;
                    return;
                }

                Model        = device.Model.ToString();
                DeviceName   = device.GetDeviceName();
                if (Wheel.IsLegacyV1)
                {
                    // HID v1 firmware: no version readout on the v1 protocol.
                    // _deviceVersionInt = 0 so update detection treats it as needing the
                    // first v1.00+ firmware install.
                    _deviceVersionInt = 0;
                    FirmwareVersion = "Unsupported (HID v1)";
                }
                else
                {
                    string rawVersion = device.GetVersion();
                    // Invariant culture and integer-only parsing: anything else (e.g. "1.2")
                    // yields 0, and FormatFirmwareVersion then shows the raw text.
                    _deviceVersionInt = int.TryParse(rawVersion, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0;
                    FirmwareVersion   = FormatFirmwareVersion(_deviceVersionInt, rawVersion, InstalledFirmwareTag);
                }
                SerialNumber = device.GetSerialNumber();
                UsbName      = device.GetFriendlyName();
                ConnectionStatus = device.IsOpen ? "Connected" : "Detected (not open)";
            }
            catch (Exception ex)
            {
                // Fields assigned before the throw keep their new values. Only the status reports
                // the failure.
                ConnectionStatus = "Error: " + ex.Message;
                // The device may have disconnected mid-call; release so the next
                // Refresh reopens cleanly rather than reusing a poisoned handle.
                Wheel.Close();
            }
        }

        // ---------------- Firmware lifecycle ----------------

        [JsonIgnore] public string Model        { get; set; } = "—";   // "MSMC2" | "Pedals" | "Loadcell"
        [JsonIgnore] public string DeviceName   { get; set; } = "—";   // friendly name reported by the device itself
        [JsonIgnore] public string FirmwareVersion { get; set; } = "—";  // running firmware
        [JsonIgnore] public string SerialNumber { get; set; } = "—";
        [JsonIgnore] public string UsbName      { get; set; } = "—";   // USB product name from OS
        [JsonIgnore] public string ConnectionStatus { get; set; } = "Unknown";

        [JsonIgnore] public string FirmwareStatus { get; set; } = ""; // result of the last update, shown in the Firmware Update box
        [JsonIgnore] public string FirmwareFile { get; set; } = "";

        // Progress log for the flasher's work — populated while an update is running,
        // shown in its own text area (the short pass/fail message stays in FirmwareStatus).
        [JsonIgnore] public string FirmwareLog { get; set; } = "";
        [JsonIgnore] public bool IsUpdating { get; set; }
        /// <summary>
        /// PropertyChanged.Fody sees that this getter reads IsUpdating and raises IsIdle's
        /// notification along with it.
        /// </summary>
        [JsonIgnore] public bool IsIdle => !IsUpdating;  // inverse of IsUpdating, for the hold toggle

        // Stable (release) by default; true also offers beta / test builds.  Persisted.
        public bool ReceiveBetaFirmware { get; set; }
        // Tag of the firmware release/build the user last installed through this plugin —
        // the only record of which build (stable vs. beta) is on the wheel.  Empty when
        // unknown (installed outside the plugin); persisted with the SimHub settings.
        [AlsoNotifyFor(nameof(RefreshCommand))]
        public string InstalledFirmwareTag      { get; set; } = "";

        // "Firmware Updates" box: the "Check now" button writes a one-line result here
        // and, when a newer build is offered, fills in the Install button's content;
        // hovering that button shows its version/stability as a tooltip.  Kept separate
        // from the short install pass/fail message in FirmwareStatus.
        [JsonIgnore] public string UpdateCheckStatus { get; set; } = "";
        [JsonIgnore] public bool UpdateAvailable { get; set; }
        [JsonIgnore] public bool IsCheckingUpdate { get; set; }

        // Set when a newer build is offered.  The display string makes the Install button
        // read "Install firmware <version>"; AvailableIsBeta drives the beta tooltip.  Reset on a failed/up-to-date check.
        [JsonIgnore] public string AvailableVersionDisplay { get; set; } = "";
        [JsonIgnore] public bool AvailableIsBeta { get; set; }
        /// <summary>
        /// AvailableVersionDisplay must stay non-null for Length. Every assignment writes "" or a
        /// display label.
        /// </summary>
        [JsonIgnore] public string InstallUpdateContent => AvailableVersionDisplay.Length > 0 ? "Install firmware " + AvailableVersionDisplay : "Install update";

        // Toggling the opt-in re-checks straight away, so the buttons update
        // immediately instead of waiting for a Refresh (or the next launch check).
        private void OnReceiveBetaFirmwareChanged()
        {
            // The task is discarded. CheckForUpdateAsync catches its own exceptions and reports
            // through UpdateCheckStatus.
            _ = CheckForUpdateAsync();
        }

        // Update-availability check.  It never throws or pops a dialog, so everything is
        // wrapped and all outcomes simply set the update state for the button/box to
        // display.  Reads the connected wheel's firmware version, queries THAT device's
        // release, and activates Install when a newer build is available.
        public async Task CheckForUpdateAsync()
        {
            if (IsUpdating) return;   // never disturb an in-flight flash
            // A later check supersedes this one: its result and the busy flag are then left alone.
            int check = ++_checkGeneration;
            try
            {
                ICubeHidDevice device = Wheel.Hid;
                // An unplugged or unidentified device clears any earlier offer, so Install can't
                // act on a stale release.
                if (device == null || device.Model == CubeWheelModel.Unknown) { ClearUpdateState(""); return; }
                // Capture everything from the wheel up front so nothing below races
                // an unplug.
                IsCheckingUpdate = true;
                UpdateCheckStatus = "Checking for firmware updates…";
                // Uses the version read by the last UpdateSettings. The device is not queried
                // again here.
                int deviceInt = _deviceVersionInt;
                bool isLegacy = Wheel.IsLegacyV1;
                string model = device.Model.ToString();   // "MSMC2" | "Pedals" | "Loadcell"
                // The opt-in flag is read once per lookup. A toggle during the await starts its
                // own check.
                FirmwareReleaseInfo release = await Catalog.GetLatestAsync(model, includeBeta: ReceiveBetaFirmware);
                // No stable release published yet ⇒ fall back to the beta stream.
                if (release == null && !ReceiveBetaFirmware)
                    release = await Catalog.GetLatestAsync(model, includeBeta: true);
                if (check != _checkGeneration) return;
                if (release == null)
                {
                    ClearUpdateState("Couldn't check for updates right now (offline or unavailable).");
                    return;
                }
                // Legacy gating (reflash regardless) plus normal newer-build comparison —
                // one decision shared with the unit tests.
                UpdateOffer offer = EvaluateUpdate(isLegacy, deviceInt, InstalledFirmwareTag, release);
                // _pendingRelease is non-null only while an offer is shown. InstallUpdateAsync
                // returns early without it.
                _pendingRelease  = offer.Available ? release : null;
                UpdateAvailable  = offer.Available;
                AvailableIsBeta  = offer.IsBeta;
                AvailableVersionDisplay = offer.VersionDisplay;
                UpdateCheckStatus       = offer.Status;
            }
            catch (Exception ex) { if (check == _checkGeneration) ClearUpdateState("Couldn't check for updates: " + ex.Message); }
            finally { if (check == _checkGeneration) IsCheckingUpdate = false; }
        }

        // Reset the "Firmware Updates" box to its idle state (no offer) with the given status text.
        private void ClearUpdateState(string status)
        {
            _pendingRelease = null;
            UpdateAvailable = false;
            AvailableVersionDisplay = "";
            AvailableIsBeta = false;
            UpdateCheckStatus = status;
        }

        // Will the install button offer a firmware file, and what should it say?
        // Legacy (HID v1) gating: that wheel must install the first v1.00+ build
        // regardless of version ordering (its _deviceVersionInt reports 0).
        // Otherwise, offer when the release is newer than what's installed; when up-to-date,
        // label it with the tag the user downloaded in its original form ("v0.36") and
        // note when that tag is a beta ("-" suffixed) build.
        // internal (not private) so the unit tests can exercise this decision.
        internal static UpdateOffer EvaluateUpdate(bool isLegacy, int deviceInt,
                                                   string installedTag, FirmwareReleaseInfo release)
        {
            // A legacy wheel gets the offer even when the release does not compare as newer, since
            // its version reads as 0.
            if (isLegacy || IsNewer(release, deviceInt, installedTag))
            {
                // e.g. deviceInt 36 renders "installed 0.36". The legacy message omits it because
                // the v1 wheel has no readout.
                string status = isLegacy
                    ? "Outdated firmware (HID v1) — install " + release.DisplayLabel + " to enable this wheel."
                    : release.IsBeta
                        ? "Beta firmware " + release.DisplayLabel + " is available (installed " + FwVersion.Format(deviceInt) + ")."
                        : "Firmware " + release.DisplayLabel + " is available (installed " + FwVersion.Format(deviceInt) + ").";
                return new UpdateOffer(available: true, isBeta: release.IsBeta,
                                       versionDisplay: release.DisplayLabel, status: status);
            }
            string shown;
            bool installedBeta;
            // Same tag-matching rule as FormatFirmwareVersion, so the status text and the version
            // caption agree.
            if (!string.IsNullOrWhiteSpace(installedTag) &&
                FwVersion.TryParseTag(installedTag, out int tagInt) && tagInt == deviceInt)
            {
                shown = installedTag.Trim().TrimStart('v', 'V');
                // Any '-' in the installed tag counts as beta, e.g. "0.36-testfix". release.IsBeta
                // is not consulted on this path.
                installedBeta = installedTag.IndexOf('-') >= 0;
            }
            else
            {
                shown = FwVersion.Format(deviceInt);
                installedBeta = false;
            }
            string message = installedBeta
                ? "You have the latest beta firmware installed (" + shown + ")."
                : "You have the latest firmware installed (" + shown + ").";
            return new UpdateOffer(available: false, isBeta: false, versionDisplay: "",
                                   status: message);
        }

        // Is the catalog release newer than the wheel's firmware?  Kept as a plain
        // static helper so the unit tests can cover it headless, like FormatFirmwareVersion.
        // A tagged install that is still running is compared by tag (so another beta build also counts, plus
        // installing the same version with the opposite stability); plain versions —
        // first install, or after the wheel's own updater flashed a build the plugin
        // knows nothing about — compare internal ints.
        internal static bool IsNewer(FirmwareReleaseInfo release, int deviceInt, string installedTag)
        {
            // e.g. installed "v3.00" (300): release 400 is newer. Release "3.00-beta1" (300) is
            // also offered because its tag differs. Release 300 tagged "V3.00" is not.
            if (!string.IsNullOrWhiteSpace(installedTag) &&
                FwVersion.TryParseTag(installedTag, out int tagInt) && tagInt == deviceInt)
            {
                if (release.VersionInt > tagInt) return true;
                return release.VersionInt == tagInt
                    && !string.Equals(release.Tag, installedTag, StringComparison.OrdinalIgnoreCase);
            }
            // Without a parseable tag that matches the running version, only a strictly higher int
            // counts. A release whose VersionInt is 0 is never offered on this path.
            return release.VersionInt > deviceInt;
        }

        [JsonIgnore] private FirmwareReleaseInfo _pendingRelease;   // release whose firmware the Install button would download

        /// <summary>
        /// Commands are built lazily and cached, so every binding receives the same instance.
        /// </summary>
        private ICommand _refresh;
        private ICommand _check;
        private ICommand _installUpdate;
        private ICommand _browse;
        private ICommand _update;

        [JsonIgnore] public ICommand RefreshCommand =>
            _refresh ?? (_refresh = new DelegateCommand(() => { Refresh(); }));
        private void Refresh()
        {
            // On demand only — the device re-enumerates when its USB handle rebinds
            // (e.g. after toggling the SimHub USB checkbox off and on), so the cached
            // Wheel.Hid would otherwise show a stale serial number / USB name until the
            // next launch.  Resolve a fresh handle, read the telemetry, and refresh the
            // box summary.
            Wheel.RefreshLegacyState();   // MSMC2 handle just rebound to HID v1? re-resolve
            UpdateSettings();
            // Also re-check the firmware catalog, so the Install button reflects the
            // current firmware without waiting for the next launch.
            _ = CheckForUpdateAsync();
        }

        [JsonIgnore] public ICommand CheckUpdateCommand =>
            _check ?? (_check = new DelegateCommand(() => { _ = CheckForUpdateAsync(); }));

        // Install button: confirm, then reuse the shared flash sequence.
        [JsonIgnore] public ICommand InstallUpdateCommand =>
            _installUpdate ?? (_installUpdate = new DelegateCommand(() => { _ = InstallUpdateAsync(); }));

        [JsonIgnore] public ICommand BrowseFirmwareCommand =>
            _browse ?? (_browse = new DelegateCommand(BrowseFirmware));

        [JsonIgnore] public ICommand UpdateFirmwareCommand =>
            _update ?? (_update = new DelegateCommand(() => { _ = UpdateFirmwareAsync(); }));

        private void BrowseFirmware()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Choose firmware file",
                Filter = "Firmware binary (*.bin)|*.bin|All files (*.*)|*.*",
            };
            // ShowDialog returns bool?. Null and false both leave FirmwareFile unchanged.
            if (dialog.ShowDialog() == true)
                FirmwareFile = dialog.FileName;
        }

        /// <summary>
        /// Each append reassigns FirmwareLog, raising a change notification per line so the log
        /// view updates live.
        /// </summary>
        private void Log(string line) => FirmwareLog += line + "\n";

        // Install: confirm, download the pending release, then hand off to the shared
        // flash sequence.
        private async Task InstallUpdateAsync()
        {
            // Nothing to install until a check has found a newer build.
            FirmwareReleaseInfo release = _pendingRelease;
            // The release is copied to a local so a check that runs during the flash and clears
            // _pendingRelease can't change what this run installs.
            if (IsUpdating || release == null) return;

            const string confirmMsg =
                "Update the wheel to firmware {0}?\n\nThe firmware is downloaded, the wheel restarts into its bootloader, the new firmware is written and verified, and the wheel restarts again. Don't unplug the wheel during the update.\n\nIf anything goes wrong you can simply retry — the bootloader itself can't be damaged.";

            if (MessageBox.Show(string.Format(confirmMsg, release.DisplayLabel),
                                "Update firmware",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Set before the first await so repeat clicks and update checks return early while
            // this runs.
            IsUpdating = true;
            FirmwareLog = "";
            FirmwareStatus = "Updating to firmware " + release.DisplayLabel + "…";
            // Stays null when the download throws, so finally deletes only a file that was
            // created.
            string temp = null;
            try
            {
                // Download to a temp file, deleted again below.
                temp = await FirmwareCatalog.DownloadAsync(release, Log);
                // False means the bootloader was not found or has no driver. RunFlashAsync has set
                // FirmwareStatus, and the stashed tag stays unchanged.
                if (await RunFlashAsync(temp))
                {
                    // Stash the installed release in its ORIGINAL tag form ("v0.36",
                    // "0.36-testfix") so FormatFirmwareVersion can display it back as-is —
                    // the tag identifies the build; the version number does not.
                    InstalledFirmwareTag = release.Tag;
                    UpdateSettings();           // firmware version caption + update box summary
                    IsUpdating = false;         // the check skips itself while an update runs
                    await CheckForUpdateAsync();  // refresh the update box + Install button state
                }
            }
            catch (FirmwareUpdateException ex)
            {
                Log("ERROR: " + ex.Message);
                FirmwareStatus = "Firmware update failed: " + ex.Message + " The wheel may still be in bootloader mode — retry the update.";
            }
            catch (Exception ex)
            {
                Log("ERROR: " + ex.Message);
                FirmwareStatus = "Firmware update failed unexpectedly — see the log below. The wheel may still be in bootloader mode; retry.";
            }
            finally
            {
                IsUpdating = false;
                // A file that can't be deleted is left in the temp folder. The update result is
                // not affected.
                if (temp != null) { try { File.Delete(temp); } catch { /* transient lock — harmless */ } }
            }
        }

        // Local-file flash (Firmware File → Browse… → Update).  Downloaded firmware
        // takes the Install path above instead.
        private async Task UpdateFirmwareAsync()
        {
            if (IsUpdating) return;
            // The file is checked here, before the confirmation dialog, so an invalid choice never
            // restarts the wheel.
            if (string.IsNullOrWhiteSpace(FirmwareFile) || !File.Exists(FirmwareFile))
            {
                FirmwareStatus = "Choose a firmware file (.bin) first.";
                return;
            }
            // Only the extension is checked. The contents are passed to the flasher as chosen.
            if (!FirmwareFile.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            {
                FirmwareStatus = "Only .bin firmware files are supported.";
                return;
            }

            if (MessageBox.Show(
                    "Update the wheel with \"" + Path.GetFileName(FirmwareFile) + "\"?\n\n" +
                    "The wheel restarts into its bootloader, the new firmware is written and verified, and the wheel restarts again. " +
                    "Don't unplug the wheel during the update.\n\n" +
                    "If anything goes wrong you can simply retry — the bootloader itself can't be damaged.",
                    "Update firmware", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            IsUpdating = true;
            FirmwareLog = "";
            FirmwareStatus = "Updating firmware…";
            try
            {
                if (await RunFlashAsync(FirmwareFile))
                {
                    // A locally flashed build isn't a catalog release (it may even be a
                    // beta newer than the stable release) — clear the stash so the next
                    // check falls back to the device-version comparison instead of claiming
                    // it's "up to date" on the strength of an older release's tag.
                    InstalledFirmwareTag = "";
                    IsUpdating = false;            // the check skips itself while an update runs
                    await CheckForUpdateAsync();   // refresh the update box
                }
            }
            catch (FirmwareUpdateException ex)
            {
                Log("ERROR: " + ex.Message);
                FirmwareStatus = "Firmware update failed: " + ex.Message + " The wheel is still in bootloader mode — retry the update.";
            }
            catch (Exception ex)
            {
                Log("ERROR: " + ex.Message);
                FirmwareStatus = "Firmware update failed unexpectedly — see the log below. The wheel may still be in bootloader mode; retry the update.";
            }
            finally { IsUpdating = false; }
        }

        // The shared flash sequence (used by both Install and the local-file Update):
        // make the wheel restart itself into its bootloader, wait for the DfuSe device,
        // write + verify the .bin, then wait for the wheel's own firmware to come back.
        private async Task<bool> RunFlashAsync(string binFile)
        {
            // Without a live handle, the restart is skipped and the bootloader wait below still
            // runs, which also recovers a wheel left in DFU.
            if (Wheel.Hid != null)
            {
                Log("Restarting the wheel in bootloader mode…");
                // Captured before the restart, because the handle is closed right after and the
                // wheel re-enumerates.
                bool legacy = Wheel.IsLegacyV1;
                try
                {
                    // HID v1 firmware takes a different bootloader entry command from current
                    // firmware.
                    if (legacy) Wheel.Hid.EnterDfuLegacy();
                    else Wheel.Hid.EnterDfu();
                }
                catch { /* the wheel may re-enumerate before the reply lands */ }
                // Closing drops the old handle, so later Wheel.Hid reads resolve the re-enumerated
                // device.
                Wheel.Close();   // let the next device touch reopen the re-enumerated bootloader
            }
            else
            {
                // No wheel connected now — a previous attempt may have been interrupted
                // right after the wheel switched to DFU, leaving it in bootloader mode.
                Log("Wheel not connected — checking whether it is already in bootloader mode…");
            }

            Log("Waiting for the bootloader…");
            FirmwareUpdater.BootloaderStatus bootloader =
                await FirmwareUpdater.WaitForBootloaderAsync(TimeSpan.FromSeconds(20));
            if (bootloader == FirmwareUpdater.BootloaderStatus.NotFound)
            {
                FirmwareStatus = "The wheel didn't enter bootloader mode. Unplug it, plug it back in, and try again.";
                return false;
            }
            if (bootloader == FirmwareUpdater.BootloaderStatus.NoDriver)
            {
                FirmwareStatus = "The wheel is in bootloader mode, but Windows has no WinUSB driver for it. " +
                    "Install the STM32 bootloader driver once (or assign WinUSB with Zadig), then retry.";
                return false;
            }

            // Flash errors propagate to the caller, which logs them and sets FirmwareStatus.
            await FirmwareUpdater.FlashAsync(binFile, Log);

            Log("Waiting for the wheel to restart…");
            // 15 s at 500 ms per poll gives 30 attempts.
            bool back = await WaitForWheelAsync(TimeSpan.FromSeconds(15));
            // Runs either way, so a wheel that hasn't returned shows the placeholders instead of
            // pre-flash data.
            UpdateSettings();
            if (back)
            {
                Log("Restarted.");
                FirmwareStatus = FirmwareVersion != "—"
                    ? "Firmware updated successfully — the wheel is back online with version " + FirmwareVersion + "."
                    : "Firmware updated successfully — the wheel is back online.";
            }
            else
            {
                Log("The wheel hasn't reconnected yet.");
                FirmwareStatus = "Firmware written and verified. The wheel is taking a moment to reconnect — click Refresh in a few seconds.";
            }
            // True once the write has completed, even if the wheel has not reconnected, so callers
            // still record the install.
            return true;
        }

        // True once the wheel re-enumerates as its own firmware (IsOpen).  Polled every
        // 500 ms; errors while the device is still enumerating are retried.
        private async Task<bool> WaitForWheelAsync(TimeSpan timeout)
        {
            // e.g. 15 s / 500 ms = 30 polls. Math.Max keeps at least one poll for a timeout under
            // 500 ms.
            int attempts = Math.Max(1, (int)(timeout.TotalMilliseconds / 500));
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    // Wheel.Hid is re-read on every pass, because the wheel returns as a newly
                    // enumerated device.
                    if (Wheel.Hid != null && Wheel.Hid.IsOpen)
                        return true;
                }
                catch { /* still enumerating — retry */ }
                await Task.Delay(500);
            }
            return false;
        }
    }

    // What EvaluateUpdate concluded: whether an update should be offered, plus
    // the UI strings for the Install button / status line.
    internal readonly struct UpdateOffer
    {
        /// <summary>
        /// Immutable result. Available false always pairs with isBeta false and an empty
        /// versionDisplay.
        /// </summary>
        public UpdateOffer(bool available, bool isBeta, string versionDisplay, string status)
        {
            Available = available;
            IsBeta = isBeta;
            VersionDisplay = versionDisplay;
            Status = status;
        }

        public bool Available { get; }
        public bool IsBeta { get; }
        public string VersionDisplay { get; }
        public string Status { get; }
    }
}
