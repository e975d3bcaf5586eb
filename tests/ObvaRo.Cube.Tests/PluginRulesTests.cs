/*
 * Checks the pure decision helpers behind firmware updates, plugin updates and wheel layout data,
 * with no device or network. DeviceInfoSettings.EvaluateUpdate builds on IsNewer to decide whether
 * an offer is shown and what status text to give, while FormatFirmwareVersion and
 * FwVersion.TryParseTag turn version numbers and release tags into each other. PluginUpdateLogic
 * parses plugin tags and picks a release, and the last tests check the encoder position mapping
 * and the embedded wheel layouts. Release builds a FirmwareReleaseInfo carrying only a tag, a
 * version number and a beta flag.
 */
using System;
using System.Linq;
using ObvaRo.HidLib.Devices;
using ObvaRo.SimHub.CubeDeviceExtension;
using ObvaRo.SimHub.CubeDeviceExtension.Hid;
using Xunit;

namespace ObvaRo.Cube.Tests
{
    public class PluginRulesTests
    {
        private static FirmwareReleaseInfo Release(string tag, int versionInt, bool isBeta = false) =>
            new FirmwareReleaseInfo { Tag = tag, VersionInt = versionInt, IsBeta = isBeta };

        [Fact]
        public void EvaluateUpdate_OffersNewerStableAndBeta()
        {
            // Installed 36 against release 40 is offered; the "v" prefix is dropped for display,
            // and the installed number 36 is shown as 0.36.
            var stable = DeviceInfoSettings.EvaluateUpdate(false, 36, "", Release("v0.40", 40));
            Assert.True(stable.Available);
            Assert.False(stable.IsBeta);
            Assert.Equal("0.40", stable.VersionDisplay);
            Assert.Equal("Firmware 0.40 is available (installed 0.36).", stable.Status);

            // A beta keeps its full tag, suffix included, in both the display text and the status.
            var beta = DeviceInfoSettings.EvaluateUpdate(false, 36, "", Release("0.41-beta1", 41, isBeta: true));
            Assert.True(beta.Available && beta.IsBeta);
            Assert.Equal("0.41-beta1", beta.VersionDisplay);
            Assert.StartsWith("Beta firmware 0.41-beta1 is available", beta.Status);
        }

        [Fact]
        public void EvaluateUpdate_UpToDate_ShowsInstalledBuild()
        {
            // When nothing is offered VersionDisplay is empty, and the status names the installed
            // version.
            var plain = DeviceInfoSettings.EvaluateUpdate(false, 40, "", Release("v0.40", 40));
            Assert.False(plain.Available);
            Assert.Equal("", plain.VersionDisplay);
            Assert.Equal("You have the latest firmware installed (0.40).", plain.Status);

            // The installed tag matches the beta release's tag, so nothing is offered and the
            // status names the beta build.
            var beta = DeviceInfoSettings.EvaluateUpdate(false, 41, "0.41-beta1", Release("0.41-beta1", 41, isBeta: true));
            Assert.False(beta.Available);
            Assert.Equal("You have the latest beta firmware installed (0.41-beta1).", beta.Status);
        }

        [Fact]
        public void EvaluateUpdate_LegacyWheel_IsOfferedAnyRelease()
        {
            // With the legacy flag set, even a release older than the installed tag is offered,
            // and the status mentions HID v1.
            var offer = DeviceInfoSettings.EvaluateUpdate(true, 0, "v9.99", Release("v0.36", 36));
            Assert.True(offer.Available);
            Assert.Contains("HID v1", offer.Status);
        }

        [Fact]
        public void IsNewer_ComparesByInstalledTag_ElseByVersion()
        {
            // With an installed tag, both versions are 300 but the beta tag counts as newer; a tag
            // differing only in the case of its "v" does not, and a lower number is never newer.
            Assert.True(DeviceInfoSettings.IsNewer(Release("v4.00", 400), 300, "v3.00"));
            Assert.True(DeviceInfoSettings.IsNewer(Release("3.00-beta1", 300), 300, "v3.00"));
            Assert.False(DeviceInfoSettings.IsNewer(Release("V3.00", 300), 300, "v3.00"));
            Assert.False(DeviceInfoSettings.IsNewer(Release("v2.00", 200), 300, "v3.00"));

            // With an empty installed tag only the numbers are compared: 40 beats 36, and an equal
            // 36 does not.
            Assert.True(DeviceInfoSettings.IsNewer(Release("v0.40", 40), 36, ""));
            Assert.False(DeviceInfoSettings.IsNewer(Release("v0.36", 36), 36, ""));
            // A tag left from before the wheel was flashed elsewhere gives way to the running version.
            Assert.False(DeviceInfoSettings.IsNewer(Release("v0.40", 40), 50, "v0.36"));
        }

        [Fact]
        public void FormatFirmwareVersion_PrefersMatchingTag()
        {
            // The tag is used when it parses to the same number, shown without its "v" but keeping
            // any suffix; 600 does not match v0.36 and is formatted from the number, and 0 falls
            // back to the raw string.
            Assert.Equal("0.36", DeviceInfoSettings.FormatFirmwareVersion(36, "36", "v0.36"));
            Assert.Equal("0.36-testfix", DeviceInfoSettings.FormatFirmwareVersion(36, "36", "0.36-testfix"));
            Assert.Equal("6.00", DeviceInfoSettings.FormatFirmwareVersion(600, "600", "v0.36"));
            Assert.Equal("1.2", DeviceInfoSettings.FormatFirmwareVersion(0, "1.2", "v0.36"));
        }

        [Fact]
        public void FwVersion_TryParseTag()
        {
            // A tag parses as major × 100 + minor, so "3.01-beta1" gives 301; the prefix and
            // suffix are ignored, and a failed parse leaves 0.
            Assert.True(FwVersion.TryParseTag("v4.00", out int v) && v == 400);
            Assert.True(FwVersion.TryParseTag("3.01-beta1", out v) && v == 301);
            Assert.True(FwVersion.TryParseTag("0.29", out v) && v == 29);
            Assert.False(FwVersion.TryParseTag("Beta", out v));
            Assert.Equal(0, v);
        }

        [Fact]
        public void PluginUpdateLogic_TryParseTag()
        {
            // A missing build part becomes 0 and a suffix such as "-rc1" is dropped, while a
            // non-numeric part or a blank tag fails.
            Assert.True(PluginUpdateLogic.TryParseTag("v1.2.3", out var version));
            Assert.Equal(new Version(1, 2, 3), version);
            Assert.True(PluginUpdateLogic.TryParseTag("1.4-rc1", out version));
            Assert.Equal(new Version(1, 4, 0), version);
            Assert.False(PluginUpdateLogic.TryParseTag("1.x", out _));
            Assert.False(PluginUpdateLogic.TryParseTag(" ", out _));
        }

        [Fact]
        public void PluginUpdateLogic_SelectUpdate_PicksNewestUsableRelease()
        {
            PluginReleaseInfo R(string v, bool pre = false, string zip = "u") =>
                new PluginReleaseInfo { Version = Version.Parse(v), IsPrerelease = pre, ZipUrl = zip };
            // The list is unsorted; the 2.0.0 prerelease and 1.5.0, which has no zip URL, are
            // passed over, leaving 1.3.0, and nothing newer than 1.3.0 remains once that is
            // installed.
            var releases = new[] { R("2.0.0", pre: true), R("1.5.0", zip: ""), R("1.0.0"), R("1.3.0"), R("1.2.0") };
            Assert.Equal(new Version(1, 3, 0), PluginUpdateLogic.SelectUpdate(releases, new Version(1, 0, 0)).Version);
            Assert.Null(PluginUpdateLogic.SelectUpdate(releases, new Version(1, 3, 0)));
        }

        [Fact]
        public void DynamicEncoderPositions_DisplayAndIndexAreInverses()
        {
            // Every firmware index from 0 to Count − 1 maps to a distinct display number from 1 to
            // 12, and FirmwareIndexFor maps each one back to its index.
            var displays = Enumerable.Range(0, DynamicEncoderPositions.Count).Select(DynamicEncoderPositions.DisplayFor).ToList();
            Assert.Equal(Enumerable.Range(1, 12), displays.OrderBy(d => d));
            Assert.All(Enumerable.Range(0, 12), i => Assert.Equal(i, DynamicEncoderPositions.FirmwareIndexFor(DynamicEncoderPositions.DisplayFor(i))));
        }

        [Fact]
        public void WheelLayout_For_ReadsEmbeddedLayouts()
        {
            // Each supported model's layout names that model, has at least one encoder, gives
            // every encoder a position and has a selector, while the Unknown model has no layout.
            foreach (var model in new[] { CubeWheelModel.Astra, CubeWheelModel.Phoenix })
            {
                WheelLayout layout = WheelLayout.For(model);
                Assert.Equal(model.ToString(), layout.Model);
                Assert.NotEmpty(layout.Encoders);
                Assert.All(layout.Encoders, e => Assert.True(e.HasPosition));
                Assert.NotNull(layout.Selector);
            }
            Assert.Null(WheelLayout.For(CubeWheelModel.Unknown));
        }
    }
}
