/*
 * A SimHub device extension that keeps one DeviceInfoSettings object, saves and restores it as
 * JSON, and passes that same instance to each settings control it creates. Init publishes firmware
 * and plugin version properties named after the linked device, refreshes the settings and starts
 * update checks, and End detaches the same names. Connection changes reopen or close the shared
 * CubeWheel HID link and then refresh the settings.
 */
using ObvaRo.SimHub.CubeDeviceExtension.Hid;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using SimHub.Plugins.DataPlugins.Default.DynamicCommands;
using SimHub.Plugins.Devices;
using SimHub.Plugins.Devices.DeviceExtensions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Controls;

namespace ObvaRo.SimHub.CubeDeviceExtension
{
    class DeviceInfoDeviceExtension : DeviceExtension
    {
        /// <summary>
        /// LoadDefaultSettings and SetSettings replace this object entirely, and a control created
        /// earlier keeps its reference to the old instance.
        /// </summary>
        DeviceInfoSettings _settings = new DeviceInfoSettings();

        public override string ExtentionTabTitle => "Device";

        public override void DataUpdate(PluginManager pm, ref GameData data)
        {
            
        }

        public override void LoadDefaultSettings()
        {
            _settings = new DeviceInfoSettings();
        }

        public override JToken GetSettings()
        {
            return JToken.FromObject(_settings);
        }

        public override void SetSettings(JToken settings, bool isDefault)
        {
            // A null result from ToObject falls back to default settings.
            _settings = settings.ToObject<DeviceInfoSettings>() ?? new DeviceInfoSettings();
        }

        public override Control CreateSettingControl()
        {
            // The control gets the same instance, so edits made through it change what GetSettings
            // serializes.
            return new DeviceInfoControl
            {
                Settings = _settings
            };
        }

        public override IEnumerable<DynamicButtonAction> GetDynamicButtonActions() { yield break; }

        public override void Init(PluginManager pm)
        {
            // For a device named Cube, the names are Cube_Version and Cube_PluginVersion. End must
            // build identical strings to detach them.
            pm.AttachDelegate($"{LinkedDevice.DeviceDescriptor.Name}_Version", GetType(), () => _settings.FirmwareVersion);
            pm.AttachDelegate($"{LinkedDevice.DeviceDescriptor.Name}_{nameof(DeviceInfoSettings.PluginVersion)}", GetType(), () => _settings.PluginVersion);

            _settings.UpdateSettings();
            _settings.CheckForUpdateAsync();

           // This is the same check the control starts on Loaded. Its task is discarded.
           _= PluginUpdateService.Instance.CheckAsync();
        }

        public override void End(PluginManager pm)
        {
            pm.DetachDelegate($"{LinkedDevice.DeviceDescriptor.Name}_Version", GetType());
            pm.DetachDelegate($"{LinkedDevice.DeviceDescriptor.Name}_{nameof(DeviceInfoSettings.PluginVersion)}", GetType());
        }

        public override void ConnectionStatusChanged(DeviceState state)
        {
            // On Connected, a null Hid means nothing is opened.
            Trace.WriteLine($"[DeviceInfoExt] ConnectionStatusChanged: {state}");

            // Requires re-open the hid device connection since it is possibly open in another instance after the settings interface is closed
            if(state == DeviceState.Connected)
                CubeWheel.Instance.Hid?.TryOpen();
            else
                CubeWheel.Instance.Close();
            // Runs after the open or close step, whichever state was reported.
            _settings.UpdateSettings();
        }
    }
}
