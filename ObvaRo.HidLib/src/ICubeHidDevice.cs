/*
 * Declares what a supported wheel exposes: opening and closing, identity queries, a joystick event
 * stream, and raw single- and multi-page feature settings. It also covers the typed settings built
 * on them, LED output and idle storage, and maintenance commands. CubeDeviceFactory returns
 * CubeHidDevice instances through this interface.
 */
using System;

namespace ObvaRo.HidLib.Devices
{
    public interface ICubeHidDevice : IDisposable
    {
        // Lifecycle
        bool TryOpen();
        void Close();
        bool IsOpen { get; }
        CubeWheelModel Model { get; }

        // Device info
        string GetVersion();
        /// <summary>
        /// Unlike GetVersion, reports whether the read succeeded.
        /// </summary>
        bool TryGetVersion(out string version);
        string GetDeviceName();
        string GetSerialNumber();
        string GetFriendlyName();

        // Joystick
        void ListenJoystick();
        /// <summary>
        /// In CubeHidDevice, it is raised only after ListenJoystick has started a listener.
        /// </summary>
        event EventHandler<CubeJoystickData> JoystickDataReceived;

        // Settings (raw page I/O)
        byte[] GetSetting(CubeReportId id);
        void SetSetting(CubeReportId id, byte[] data);
        /// <summary>
        /// totalSize fixes the result length; CubeHidDevice returns an empty array if any page
        /// fails.
        /// </summary>
        byte[] GetSettingMultiPage(CubeReportId id, int totalSize);
        void SetSettingMultiPage(CubeReportId id, byte[] data);
        void ResetSetting(CubeReportId id);

        // Axis span (typed)
        CubeAxisSpan GetAxisSpan(int axisIndex);
        void SetAxisSpan(int axisIndex, CubeAxisSpan span);

        // Clutch
        CubeClutch GetClutch();
        void SetClutch(CubeClutch clutch);

        // Button pulse
        ushort GetButtonPulseMs();
        void SetButtonPulseMs(ushort ms);

        // Dynamic encoder
        CubeDynamicEncoder GetDynamicEncoder();
        void SetDynamicEncoder(CubeDynamicEncoder config);

        // LEDs
        void WriteLeds(CubeLedColor[] colors);
        void WriteLedsLegacy(byte page, CubeLedColor[] colors);
        CubeLedState GetLedIdleState();
        void SetLedIdleState(CubeLedState state);
        void SaveLedIdleFromCurrent();
        void ResetLedIdle();

        // Maintenance
        void EnterDfu();
        void EnterDfuLegacy();
        bool GetDevMode();
        void SetDevMode(bool enabled);
        void FactoryReset();
    }
}
