/*
 * A WPF user control that exposes a Settings dependency property for binding, starts the shared
 * plugin update check each time it loads, and keeps its update log text box scrolled to the newest
 * text.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObvaRo.SimHub.CubeDeviceExtension
{
    /// <summary>
    /// Interaction logic for DeviceInfoControl.xaml
    /// </summary>
    public partial class DeviceInfoControl : UserControl
    {
        public DeviceInfoSettings Settings
        {
            get => (DeviceInfoSettings)GetValue(SettingsProperty);
            set => SetValue(SettingsProperty, value);
        }
        /// <summary>
        /// Registered with a null default, so Settings stays null until the owner assigns it.
        /// </summary>
        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(DeviceInfoSettings), typeof(DeviceInfoControl), new PropertyMetadata(null));

        public DeviceInfoControl()
        {
            InitializeComponent();

            // The returned task is discarded, so loading doesn't wait for the check.
            Loaded += (sender, args) => _ = PluginUpdateService.Instance.CheckAsync();
        }

        private void UpdateLog_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every text change, keeping appended log lines visible.
            UpdateLog.ScrollToEnd();
        }
    }
}
