/*
 * Adds an Inputs tab to a SimHub device and keeps a WheelSettings object that is saved and
 * restored as JSON through the extension's settings hooks. Init publishes a per-device property
 * telling whether the clutch paddles are enabled, and End removes it under the same name. When the
 * device attaches, the shared wheel is opened and the settings are pushed. On any other state the
 * wheel is closed, so it is found again later.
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
	class WheelSettingsDeviceExtension : DeviceExtension
	{
		private WheelSettings _settings = new WheelSettings();

		public override string ExtentionTabTitle => "Inputs";

		public override void DataUpdate(PluginManager pm, ref GameData data)
		{
		}

		public override void LoadDefaultSettings()
		{
			_settings = new WheelSettings();
		}

		public override JToken GetSettings()
		{
			return JToken.FromObject(_settings);
		}

		public override void SetSettings(JToken settings, bool isDefault)
		{
			// A null result falls back to defaults, so _settings is never null after loading.
			_settings = settings.ToObject<WheelSettings>() ?? new WheelSettings();
		}

		public override Control CreateSettingControl()
		{
			// The control receives the current object itself, so its edits change what GetSettings
			// saves.
			return new WheelSettingsControl { Settings = _settings };
		}

		public override IEnumerable<DynamicButtonAction> GetDynamicButtonActions()
		{
			yield break;
		}

		public override void Init(PluginManager pm)
		{
			// The name is built from the device name, so a device named X publishes
			// X_ClutchesEnabled. The lambda reads _settings on every query, so later loads are
			// reflected.
			pm.AttachDelegate($"{LinkedDevice.DeviceDescriptor.Name}_ClutchesEnabled"
				, GetType(), () => _settings.AreClutchPaddlesEnabled);
		}

		public override void End(PluginManager pm)
		{
			pm.DetachDelegate($"{LinkedDevice.DeviceDescriptor.Name}_ClutchesEnabled", GetType());
		}

		public override void ConnectionStatusChanged(DeviceState state)
		{
			Trace.WriteLine($"[WheelSettingsExt] ConnectionStatusChanged: {state}");
			if (state == DeviceState.Attached)
			{
				// Reading Hid discovers and opens the device if it is not cached; TryOpen covers a
				// device that is already cached.
				CubeWheel.Instance.Hid?.TryOpen();
				_settings.UpdateSettings();
			}
			else
			{
				CubeWheel.Instance.Close();
			}
		}
	}
}
