using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using ObvaRo.Cube.StandIns;
using ObvaRo.HidLib.DFU;
using ObvaRo.HidLib.Devices;
using ObvaRo.SimHub.CubeDeviceExtension;
using ObvaRo.SimHub.CubeDeviceExtension.Hid;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using SimHub.Plugins.Devices.DeviceExtensions;

namespace SimHubHost
{
    /// <summary>
    /// Does SimHub's part for the plugin and no more: creates each device extension, restores its
    /// settings, starts it, tells it the wheel is there and shows its tab; on close ends it and saves
    /// its settings. Without a wheel plugged in, the plugin runs on the stand-in wheel and bootloader.
    /// </summary>
    internal static class Program
    {
        private const string DeviceName = "CubeWheel";
        private const string SettingsFile = "SimHubHost.settings.json";

        [STAThread]
        private static void Main()
        {
            var pluginManager = new PluginManager();
            JObject saved = File.Exists(SettingsFile) ? JObject.Parse(File.ReadAllText(SettingsFile)) : new JObject();
            if (CubeDeviceFactory.Discover().Length == 0)
            {
                var standIn = new StandInWheel(CubeWheelModel.Astra);
                CubeWheel.Instance.DiscoverOverride = () => CubeDeviceFactory.TryCreate(standIn);
                FirmwareUpdater.OpenOverride = () => new StandInDfuBootloader();
            }

            // The extensions are internal to the plugin, so they are created as SimHub does: by reflection.
            var extensions = typeof(DeviceInfoSettings).Assembly.GetTypes()
                .Where(t => typeof(DeviceExtension).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (DeviceExtension)Activator.CreateInstance(t, nonPublic: true))
                .ToList();

            var tabs = new TabControl();
            foreach (DeviceExtension extension in extensions)
            {
                extension.LinkedDevice.DeviceDescriptor.Name = DeviceName;
                if (saved[extension.GetType().FullName] is JToken settings)
                    extension.SetSettings(settings, false);
                else
                    extension.LoadDefaultSettings();
                extension.Init(pluginManager);
                // Attached last: the Inputs extension opens the wheel only on Attached, the Device
                // extension reopens it on every state, so both leave it open and listening.
                extension.ConnectionStatusChanged(DeviceState.Connected);
                extension.ConnectionStatusChanged(DeviceState.Attached);
                tabs.Items.Add(new TabItem { Header = extension.ExtentionTabTitle, Content = extension.CreateSettingControl() });
            }

            var properties = new TextBlock { Margin = new Thickness(8) };
            tabs.Items.Add(new TabItem { Header = "Properties", Content = properties });
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (sender, e) => properties.Text = string.Join(Environment.NewLine,
                pluginManager.Properties.Select(p => $"{p.Key} = {p.Value()}"));
            timer.Start();

            var window = new Window { Title = "SimHub host — " + DeviceName, Width = 900, Height = 750, Content = tabs };
            window.Closed += (sender, e) =>
            {
                foreach (DeviceExtension extension in extensions)
                {
                    extension.End(pluginManager);
                    saved[extension.GetType().FullName] = extension.GetSettings();
                }
                File.WriteAllText(SettingsFile, saved.ToString());
            };
            new Application().Run(window);
        }
    }
}
