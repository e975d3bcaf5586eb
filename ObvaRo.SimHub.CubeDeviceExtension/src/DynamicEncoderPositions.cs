using ObvaRo.HidLib.Devices;

namespace ObvaRo.SimHub.CubeDeviceExtension;

/// <summary>
/// Mapping between the firmware's encoder index and the position shown in
/// SimHub's device properties.
/// </summary>
internal static class DynamicEncoderPositions
{
  public const int Count = CubeHidConstants.DYNAMIC_ENCODER_POSITIONS;

  /// <summary>Display position (1-based) for a firmware encoder index (0-based).</summary>
  public static int DisplayFor(int firmwareIndex) =>
    ((firmwareIndex + 1) % Count) + 1;

  /// <summary>
  /// Firmware encoder index (0-based) for a display position (1-based).
  /// </summary>
  public static int FirmwareIndexFor(int display) =>
    (display - 1 + Count - 1) % Count;
}
