using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObvaRo.SimHub.CubeDeviceExtension
{
    // Firmware versions are ints as they appear on the device, scaled by 100: 300 is
    // the v3.00 release, showing as "3.00".  Used for the device readout and install
    // panel labels and for version comparison.
    internal static class FwVersion
    {
        /// <summary>
        /// e.g. 36 → "0.36", 405 → "4.05", 300 → "3.00". The minor part is always two digits.
        /// </summary>
        public static string Format(int n) => string.Format("{0}.{1:00}", n / 100, n % 100);

        // A release tag rendered on the same scale: "v4.00" / "4.00" / "3.01-beta1"
        // → 400 / 400 / 301.  The suffix after '-' marks the release as beta — it
        // still ranks by tag, so 3.01-beta1 > 3.00.
        public static bool TryParseTag(string tag, out int value)
        {
            // On any false return, value stays 0.
            value = 0;
            if (string.IsNullOrWhiteSpace(tag)) return false;
            string s = tag.Trim();
            // Only one leading 'v' or 'V' is removed.
            if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) s = s.Substring(1);
            int dash = s.IndexOf('-');
            // Everything from the first '-' is dropped, e.g. "3.01-beta1" → "3.01". A word tag
            // such as "Beta" fails the parse below.
            if (dash >= 0) s = s.Substring(0, dash);
            // Invariant culture keeps '.' as the decimal separator regardless of the Windows
            // locale.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
            // Rounding, not truncation: 0.29 * 100 evaluates to 28.999999999999996, which rounds
            // to 29 but would truncate to 28.
            value = (int)Math.Round(d * 100);
            return true;
        }
    }

    // The latest firmware release for ONE device stream, resolved by
    // DefaultFirmwareCatalog and a DeviceInfoSettings test seam.  Beta is tracked here
    // only so the UI can flag a beta build; the newer-build comparison never looks at
    // it (see DeviceInfoSettings.IsNewer).
    internal sealed class FirmwareReleaseInfo
    {
        public string Tag { get; set; } = "";      // "v4.00", "3.01-beta1", or legacy "Beta"
        public int VersionInt { get; set; }        // Tag on the device's 100x scale (400, 301); 0 when unparseable
        public bool IsBeta { get; set; }           // a rolling/beta tag ("Beta" or "x.xx-beta…")
        public string AssetName { get; set; } = "";
        public string AssetUrl { get; set; } = ""; // browser_download_url
        public string DisplayVersion => FwVersion.Format(VersionInt);
        /// <summary>
        /// e.g. Tag "3.01-beta1" shows as-is. A stable "v4.00" shows as "4.00".
        /// </summary>
        public string DisplayLabel => IsBeta ? Tag : DisplayVersion;   // a beta build reads better with its real tag
    }

    // Test seam: the catalog queried for THIS device's firmware release — stable for
    // MSMC2/Pedals/Loadcell, beta too when opted in.  includeBeta adds beta/rolling builds.
    internal interface IFirmwareCatalog
    {
        Task<FirmwareReleaseInfo> GetLatestAsync(string model, bool includeBeta);
    }

    // The firmware releases feed (the releases JSON that PluginUpdateService reads too): the newest
    // release for a model, and its download.
    internal static class FirmwareCatalog
    {
        // Newest release whose .bin asset names the model; betas only when includeBeta.  Null
        // when nothing fits or the feed can't be read — never throws.
        public static async Task<FirmwareReleaseInfo> GetLatestAsync(string model, bool includeBeta)
        {
            try
            {
                string body = await PluginUpdateService.Http.GetStringAsync(PluginUpdateService.ReleasesUrl).ConfigureAwait(false);
                FirmwareReleaseInfo best = null;
                foreach (JToken item in JArray.Parse(body))
                {
                    string tag = (string)item["tag_name"] ?? "";
                    JToken asset = (item["assets"] as JArray)?.FirstOrDefault(a =>
                        ((string)a["name"] ?? "").EndsWith(".bin", StringComparison.OrdinalIgnoreCase) &&
                        ((string)a["name"]).IndexOf(model, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (asset == null) continue;
                    var release = new FirmwareReleaseInfo
                    {
                        Tag = tag,
                        VersionInt = FwVersion.TryParseTag(tag, out int v) ? v : 0,
                        IsBeta = (bool?)item["prerelease"] == true || tag.IndexOf('-') >= 0
                                 || string.Equals(tag.Trim(), "Beta", StringComparison.OrdinalIgnoreCase),
                        AssetName = (string)asset["name"],
                        AssetUrl = (string)asset["browser_download_url"] ?? "",
                    };
                    if (release.IsBeta && !includeBeta) continue;
                    if (best == null || release.VersionInt > best.VersionInt) best = release;
                }
                return best;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[FirmwareCatalog] feed unavailable: " + ex.Message);
                return null;
            }
        }

        // Downloads the release's .bin to a new temp file and returns its path; the caller
        // deletes it.  An HTTP failure throws with the reason.
        public static async Task<string> DownloadAsync(FirmwareReleaseInfo release, Action<string> log)
        {
            log("Downloading " + release.AssetName + "…");
            using (HttpResponseMessage resp = await PluginUpdateService.Http.GetAsync(release.AssetUrl).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"Downloading {release.AssetName} failed: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}.");
                byte[] data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                string path = Path.Combine(Path.GetTempPath(), $"cube_fw_{Guid.NewGuid():N}_{Path.GetFileName(release.AssetName)}");
                File.WriteAllBytes(path, data);
                log($"Downloaded {data.Length} bytes.");
                return path;
            }
        }
    }

    // Production catalog: forwards to the release lookup in FirmwareCatalog.
    internal sealed class DefaultFirmwareCatalog : IFirmwareCatalog
    {
        /// <summary>
        /// Shared stateless instance, used as DeviceInfoSettings' default Catalog.
        /// </summary>
        public static readonly DefaultFirmwareCatalog Instance = new DefaultFirmwareCatalog();

        public Task<FirmwareReleaseInfo> GetLatestAsync(string model, bool includeBeta)
            => FirmwareCatalog.GetLatestAsync(model, includeBeta);
    }
}
