/*
 * Code-behind for a settings view that exposes a WheelSettings object as a dependency property, so
 * XAML bindings can reach it and follow when another instance is assigned.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObvaRo.SimHub.CubeDeviceExtension
{
	public partial class WheelSettingsControl : UserControl
	{
		public static readonly DependencyProperty SettingsProperty =
			DependencyProperty.Register(nameof(Settings), typeof(WheelSettings), typeof(WheelSettingsControl), new PropertyMetadata(null));

		public WheelSettings Settings
		{
			get => (WheelSettings)GetValue(SettingsProperty);
			set => SetValue(SettingsProperty, value);
		}

		public WheelSettingsControl()
		{
			InitializeComponent();
		}
	}
}
