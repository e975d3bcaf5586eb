// Stand-in for SimHub's plugin API: the device extension base class and the types its members use.
using System.Collections.Generic;
using System.Windows.Controls;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins.DataPlugins.Default.DynamicCommands;

namespace SimHub.Plugins.Devices
{
    public enum DeviceState
    {
        Disconnected,
        Attached,
        Connected,
    }

    public class DeviceDescriptor
    {
        public string Name { get; set; } = "";
    }

    public class LinkedDevice
    {
        public DeviceDescriptor DeviceDescriptor { get; } = new DeviceDescriptor();
    }
}

namespace SimHub.Plugins.Devices.DeviceExtensions
{
    /// <summary>One tab of a device's settings in the host; the host creates, restores and drives it.</summary>
    public abstract class DeviceExtension
    {
        /// <summary>The device this extension belongs to; the host sets its name.</summary>
        public LinkedDevice LinkedDevice { get; } = new LinkedDevice();

        public abstract string ExtentionTabTitle { get; }
        public abstract void DataUpdate(PluginManager pluginManager, ref GameData data);
        public abstract void LoadDefaultSettings();
        public abstract JToken GetSettings();
        public abstract void SetSettings(JToken settings, bool isDefault);
        public abstract Control CreateSettingControl();
        public abstract IEnumerable<DynamicButtonAction> GetDynamicButtonActions();
        public abstract void Init(PluginManager pluginManager);
        public abstract void End(PluginManager pluginManager);
        public abstract void ConnectionStatusChanged(DeviceState state);
    }
}

namespace SimHub.Plugins.DataPlugins.Default.DynamicCommands
{
    /// <summary>An action the host can bind to a button; no extension here offers any.</summary>
    public class DynamicButtonAction
    {
    }
}

namespace GameReaderCommon
{
    /// <summary>The game telemetry the host passes to DataUpdate each frame.</summary>
    public class GameData
    {
    }
}
