using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ObvaRo.HidLib.Devices;
using ObvaRo.SimHub.CubeDeviceExtension.Helpers;
using ObvaRo.SimHub.CubeDeviceExtension.Hid;
using Newtonsoft.Json;

namespace ObvaRo.SimHub.CubeDeviceExtension
{
	/// <summary>
	/// The "Inputs" tab: live paddles, selector and buttons, paddle calibration, the clutch settings
	/// and the dynamic encoder's position map on the wheel's layout.
	/// </summary>
	public class WheelSettings : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The wheel's clutch Enabled flag; saved with the host's settings and published as
		/// &lt;device&gt;_ClutchesEnabled.
		/// </summary>
		public bool AreClutchPaddlesEnabled { get; set; }

		/// <summary>
		/// Everything marked JsonIgnore is read from the wheel in UpdateSettings; only
		/// AreClutchPaddlesEnabled goes into the host's saved settings.
		/// </summary>
		[JsonIgnore] public CubeWheel Wheel { get; } = CubeWheel.Instance;

		[JsonIgnore] public CubeClutchMode ClutchMode { get; set; } = CubeClutchMode.BITE_OFF;
		/// <summary>0.0-1.0; the view shows it in percent.</summary>
		[JsonIgnore] public double BitePoint { get; set; } = 0.5;

		[JsonIgnore] public IList<PositionMapEntry> PositionMap { get; set; } = new List<PositionMapEntry>();
		[JsonIgnore] public IList<EncoderOption> EncoderOptions { get; set; } = new List<EncoderOption>();
		[JsonIgnore] public IList<EncoderMarker> EncoderMarkers { get; set; } = new List<EncoderMarker>();
		[JsonIgnore] public IList<DotMarker> DotMarkers { get; set; } = new List<DotMarker>();
		[JsonIgnore] public string CalibrationStatus { get; set; } = "";

		/// <summary>The dynamic encoder's base input ID as read, written back unchanged.</summary>
		private byte _encoderId = CubeHidConstants.INPUT_ID_ENC1;

		public void UpdateSettings()
		{
			ICubeHidDevice device = Wheel.Hid;
			// With no device or a V1 wheel the lists are emptied, but the clutch values keep
			// whatever they held.
			if (device == null || Wheel.IsLegacyV1)
			{
				PositionMap = new List<PositionMapEntry>();
				EncoderOptions = new List<EncoderOption>();
				EncoderMarkers = new List<EncoderMarker>();
				DotMarkers = new List<DotMarker>();
				return;
			}

			CubeClutch clutch = device.GetClutch();
			AreClutchPaddlesEnabled = clutch.Enabled;
			ClutchMode = clutch.Mode;
			BitePoint = clutch.BitePoint;

			CubeDynamicEncoder encoder = device.GetDynamicEncoder();
			_encoderId = encoder.EncoderId;
			// Sorted by displayed position for the view; each entry keeps its FirmwareIndex, so
			// Save writes it back to the right slot.
			PositionMap = Enumerable.Range(0, DynamicEncoderPositions.Count)
				.Select(i => new PositionMapEntry
				{
					FirmwareIndex = i,
					Position = DynamicEncoderPositions.DisplayFor(i),
					TargetId = encoder.PositionMap[i],
				})
				.OrderBy(e => e.Position)
				.ToList();

			// An unknown model gets an empty layout, which leaves only Off and no markers.
			WheelLayout layout = WheelLayout.For(device.Model) ?? new WheelLayout();
			// Off, with ID 0, is always first.
			EncoderOptions = new[] { new EncoderOption(0, "Off") }
				.Concat(layout.Encoders.Select(e => new EncoderOption(e.Id, e.Name)))
				.ToList();
			EncoderMarkers = layout.Encoders
				.Where(e => e.HasPosition)
				.Select(e => new EncoderMarker(e.Id, e.Name, e.X.Value, e.Y.Value))
				.ToList();
			// The selector, when the layout has one, comes before the context points.
			DotMarkers = (layout.Selector != null ? new[] { layout.Selector } : new LayoutPoint[0])
				.Concat(layout.Context)
				.Select(p => new DotMarker(p.X, p.Y))
				.ToList();
		}

		private ICommand _save;
		private ICommand _startCalibration;
		private ICommand _stopCalibration;

		/// <summary>Writes the clutch and the position map back to the wheel.</summary>
		[JsonIgnore] public ICommand SaveCommand =>
			_save ?? (_save = new DelegateCommand(Save));

		/// <summary>The parameter is the paddle's axis: 1 left, 2 right.</summary>
		[JsonIgnore] public ICommand StartCalibrationCommand =>
			_startCalibration ?? (_startCalibration = new DelegateCommand<int>(axis =>
			{
				Wheel.StartCalibration(axis);
				CalibrationStatus = $"Calibrating paddle {axis}: move it through its full travel, then press Stop.";
			}));

		[JsonIgnore] public ICommand StopCalibrationCommand =>
			_stopCalibration ?? (_stopCalibration = new DelegateCommand(() =>
			{
				CalibrationStatus = Wheel.StopCalibration()
					? "Calibration saved to the wheel."
					: "Calibration not taken: the paddle didn't travel far enough.";
			}));

		private void Save()
		{
			ICubeHidDevice device = Wheel.Hid;
			if (device == null || Wheel.IsLegacyV1)
				return;

			device.SetClutch(new CubeClutch { Enabled = AreClutchPaddlesEnabled, Mode = ClutchMode, BitePoint = BitePoint });
			// Slots that no entry names are written as 0; a FirmwareIndex outside the array
			// throws.
			var map = new byte[CubeHidConstants.DYNAMIC_ENCODER_POSITIONS];
			foreach (PositionMapEntry entry in PositionMap)
				map[entry.FirmwareIndex] = entry.TargetId;
			device.SetDynamicEncoder(new CubeDynamicEncoder { EncoderId = _encoderId, PositionMap = map });
		}
	}
}
