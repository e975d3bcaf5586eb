using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using ObvaRo.SimHub.CubeDeviceExtension;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using SimHub.Plugins.Devices.DeviceExtensions;

namespace SimHubHost
{
    /// <summary>
    /// Does SimHub's part for the plugin and no more: creates each device extension, restores its
    /// settings, starts it, tells it the wheel is there and shows its tab; on close ends it and saves
    /// its settings.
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
                extension.ConnectionStatusChanged(DeviceState.Attached);
                extension.ConnectionStatusChanged(DeviceState.Connected);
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
