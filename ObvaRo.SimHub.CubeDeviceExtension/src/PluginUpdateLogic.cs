/*
 * Version logic for the updater with no I/O. It turns release tags into three-part versions and
 * picks which stable release, if any, should replace the running one.
 */
using System;
using System.Collections.Generic;

namespace ObvaRo.SimHub.CubeDeviceExtension;

internal static class PluginUpdateLogic
{
  /// <summary>
  /// Accepts an optional leading v or V and cuts everything from the first dash. For example,
  /// v1.4.2-beta parses as 1.4.2. Missing minor or build parts stay 0, parts beyond the third are
  /// ignored, and a bare "v" fails because the empty string doesn't parse.
  /// </summary>
  public static bool TryParseTag(string tag, out Version version)
  {
    version = new Version(0, 0, 0);
    if (string.IsNullOrWhiteSpace(tag))
      return false;
    var s = tag.Trim();
    if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V'))
      s = s.Substring(1);
    var dash = s.IndexOf('-');
    if (dash >= 0)
      s = s.Substring(0, dash);
    var parts = s.Split('.');
    if (parts.Length == 0)
      return false;
    int major = 0,
      minor = 0,
      build = 0;
    if (!int.TryParse(parts[0], out major))
      return false;
    if (parts.Length > 1 && !int.TryParse(parts[1], out minor))
      return false;
    if (parts.Length > 2 && !int.TryParse(parts[2], out build))
      return false;
    if (major < 0 || minor < 0 || build < 0)
      return false;
    version = new Version(major, minor, build);
    return true;
  }

  /// <summary>
  /// A Version built from two parts reports Build as -1. Clamping to 0 lets it compare equal to
  /// three-part versions from tags.
  /// </summary>
  public static Version Normalize(Version v) =>
    new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));

  /// <summary>
  /// Returns null when nothing qualifies. Example: running 1.2.0 with stable 1.2.0 and 1.3.0 and a
  /// prerelease 1.5.0 picks 1.3.0. On equal versions the first one seen is kept.
  /// </summary>
  public static PluginReleaseInfo SelectUpdate(
    IEnumerable<PluginReleaseInfo> releases,
    Version current
  )
  {
    var cur = Normalize(current);
    PluginReleaseInfo? best = null;
    foreach (var r in releases)
    {
      if (r.IsPrerelease || string.IsNullOrEmpty(r.ZipUrl))
        continue;
      if (r.Version <= cur)
        continue;
      if (best == null || r.Version > best.Version)
        best = r;
    }
    return best;
  }
}
