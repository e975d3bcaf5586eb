/*
 * Holds one release read from the feed, with the first zip asset found, and shows its version as
 * major.minor.build.
 */
using System;

namespace ObvaRo.SimHub.CubeDeviceExtension;

internal sealed class PluginReleaseInfo
{
  public Version Version { get; set; } = new Version(0, 0, 0);
  public string Tag { get; set; } = "";
  public bool IsPrerelease { get; set; }
  public string ZipName { get; set; } = "";
  public string ZipUrl { get; set; } = "";

  public string Display =>
    $"{Version.Major}.{Version.Minor}.{Version.Build}";
}
