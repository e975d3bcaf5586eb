/*
 * Keeps one shared wheel model for the UI. It finds and opens the HID device on first read of Hid,
 * checks the firmware version, and subscribes to joystick reports only on supported firmware. Each
 * report updates the paddles, the selector and the button visibilities, and while calibrating it
 * also tracks the chosen paddle's min/max. StartCalibration and StopCalibration must bracket the
 * reports to be measured. Close drops the device, so the next read of Hid searches again.
 */
using ObvaRo.HidLib.Devices;
using ObvaRo.SimHub.CubeDeviceExtension.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;

namespace ObvaRo.SimHub.CubeDeviceExtension.Hid
{
	public class CubeWheel : INotifyPropertyChanged
	{
		/// <summary>
		/// Created on the first access to Instance.
		/// </summary>
		private static readonly Lazy<CubeWheel> _lazy = new Lazy<CubeWheel>(() => new CubeWheel());

		public static CubeWheel Instance => _lazy.Value;

		public event PropertyChangedEventHandler PropertyChanged;

		private double _leftClutchPaddle;
		public double LeftClutchPaddle
		{
			get => _leftClutchPaddle;
			set
			{
				if (_leftClutchPaddle == value) return;
				_leftClutchPaddle = value;
				RaisePropertyChanged();
			}
		}

		private double _rightClutchPaddle;
		public double RightClutchPaddle
		{
			get => _rightClutchPaddle;
			set
			{
				if (_rightClutchPaddle == value) return;
				_rightClutchPaddle = value;
				RaisePropertyChanged();
			}
		}

		private int _selectorPosition;
		public int SelectorPosition
		{
			get => _selectorPosition;
			set
			{
				if (_selectorPosition == value) return;
				_selectorPosition = value;
				// The display value and the dial angle are derived from SelectorPosition, so both
				// are announced with it.
				RaisePropertyChanged(nameof(SelectorPositionDisplay));
				RaisePropertyChanged(nameof(SelectorAngle));
				RaisePropertyChanged();
			}
		}

		public int SelectorPositionDisplay => DynamicEncoderPositions.DisplayFor(SelectorPosition);

		/// <summary>
		/// The modulo is applied before the multiply. If Count were 12, position 11 would give 0
		/// degrees and position 2 would give 90.
		/// </summary>
		public double SelectorAngle => (SelectorPosition + 1) % DynamicEncoderPositions.Count * 30;

		private IList<JoyButton> _joyButtons;
		public IList<JoyButton> JoyButtons
		{
			get => _joyButtons;
			private set
			{
				// Only a different list instance raises a change; edits inside the same list do
				// not.
				if (Equals(JoyButtons, value)) return;
				_joyButtons = value;
				RaisePropertyChanged();
			}
		}

		private bool _isLegacyV1;
		/// <summary>True when the wheel firmware speaks legacy HID v1.</summary>
		public bool IsLegacyV1
		{
			get => _isLegacyV1;
			private set
			{
				if (_isLegacyV1 == value) return;
				_isLegacyV1 = value;
				RaisePropertyChanged(nameof(IsSupported));
				RaisePropertyChanged();
			}
		}

		/// <summary>False for legacy v1 firmware.</summary>
		public bool IsSupported => !IsLegacyV1;

		internal Func<ICubeHidDevice> DiscoverOverride { get; set; }

		private ICubeHidDevice Discover()
		{
			// When DiscoverOverride is set, its result is used instead of the factory search.
			if (DiscoverOverride != null) return DiscoverOverride();
			// Astra is tried first and Phoenix second; the result is null when neither is found.
			return CubeDeviceFactory.Create(CubeWheelModel.Astra)
			       ?? CubeDeviceFactory.Create(CubeWheelModel.Phoenix);
		}

		private ICubeHidDevice _hid;
		public ICubeHidDevice Hid
		{
			get
			{
				// A null result is not cached, so every read while no wheel is present repeats the
				// search.
				if (_hid == null)
				{
					CubeHidDevice.CubeLog("CubeWheel.Hid looking for device...");
					_hid = Discover();
					if (_hid != null)
					{
						CubeHidDevice.CubeLog($"CubeWheel found {_hid.Model}, opening...");
						if (!_hid.TryOpen())
						{
							// A busy wheel (e.g. held by another process) is not cached, so the next read retries.
							_hid = null;
							return null;
						}
						// A failed version query marks the firmware as legacy v1. Such a device
						// stays open and cached but gets no joystick subscription until
						// RefreshLegacyState sees a newer version.
						IsLegacyV1 = !_hid.TryGetVersion(out _);
						if (IsLegacyV1) CubeHidDevice.CubeLog("CubeWheel: device runs legacy HID v1 firmware — features locked until update");
						if (!IsLegacyV1)
						{
							_hid.JoystickDataReceived += OnJoystickData;
							_hid.ListenJoystick();
						}
						CubeHidDevice.CubeLog($"CubeWheel {_hid.Model} open={_hid.IsOpen} legacyV1={IsLegacyV1}");
					}
					else
					{
						CubeHidDevice.CubeLog("CubeWheel: no device found");
					}
				}
				return _hid;
			}
		}

		// Two-step calibration: StartCalibration tracks the min/max seen on one
		// axis (1 = left paddle, 2 = right paddle), StopCalibration pushes the
		// observed span to the wheel when it covers enough travel. If the span
		// is too small, the current calibration stays unchanged.
		private const double MinCalibrationRange = 0.5; // fraction of a pedal's travel
		/// <summary>
		/// 0 means no calibration is running; 1 or 2 names the paddle being measured.
		/// </summary>
		private int _calAxis;
		private double _calMin;
		private double _calMax;
		public bool IsCalibrating => _calAxis != 0;

		public void StartCalibration(int axis)
		{
			_calAxis = axis;
			_calMin = 1.0; // forces the first sample to become both min and max
			_calMax = 0.0;
		}

		public bool StopCalibration()
		{
			int axis = _calAxis;
			_calAxis = 0;
			// When no calibration was running, it returns false without touching the device.
			if (axis == 0) return false;
			// Samples are fractions of ADC_MAX. A min of 0.2 and a max of 0.8 give 0.6, which
			// passes, and are written as 0.2 and 0.8 of AXIS_SPAN_FULL, truncated to ushort.
			bool hasUsableRange = _calMax - _calMin > MinCalibrationRange;
			if (hasUsableRange)
				Hid?.SetAxisSpan(axis, new CubeAxisSpan
				{
					Min = (ushort)(_calMin * CubeHidConstants.AXIS_SPAN_FULL),
					Max = (ushort)(_calMax * CubeHidConstants.AXIS_SPAN_FULL)
				});
			return hasUsableRange;
		}

		private void OnJoystickData(object sender, CubeJoystickData data)
		{
			// Raw counts are divided by ADC_MAX, so a reading equal to ADC_MAX becomes 1.0.
			double left = data.Axis1 / (double)CubeHidConstants.ADC_MAX;
			LeftClutchPaddle = left;
			double right = data.Axis2 / (double)CubeHidConstants.ADC_MAX;
			RightClutchPaddle = right;
			// Any axis value other than 1 samples the right paddle, but min/max are only updated
			// while _calAxis is nonzero.
			double observed = _calAxis == 1 ? left : right;
			if (_calAxis != 0)
			{
				if (observed < _calMin) _calMin = observed;
				if (observed > _calMax) _calMax = observed;
			}
			SelectorPosition = data.SelectorPosition;
			// Only as many buttons as both the list and the report hold are updated. A pressed
			// button becomes visible and a released one hidden.
			for (int i = 0; i < JoyButtons.Count && i < data.Buttons.Length; i++)
				JoyButtons[i].Visibility = data.Buttons[i] ? Visibility.Visible : Visibility.Hidden;
		}

		public CubeWheel()
		{
			JoyButtons = CreateButtons();
		}

		public void RefreshLegacyState()
		{
			var hid = Hid;
			if (hid == null) return;
			bool was = IsLegacyV1;
			// The firmware is queried again. If a legacy device now reports a version, the
			// joystick subscription that the opening path skipped is set up here.
			IsLegacyV1 = !hid.TryGetVersion(out _);
			if (was && !IsLegacyV1)
			{
				// Removing the handler before adding it keeps it from being attached twice.
				hid.JoystickDataReceived -= OnJoystickData;
				hid.JoystickDataReceived += OnJoystickData;
				hid.ListenJoystick();
			}
		}

		public void Close()
		{
			if (_hid != null)
			{
				// Unsubscribing before Close stops further reports reaching this instance.
				// Clearing _hid makes the next read of Hid rediscover and reopen the device.
				_hid.JoystickDataReceived -= OnJoystickData;
				_hid.Close();
				_hid = null;
			}
			// The legacy flag is reset so a newly found device is judged afresh.
			IsLegacyV1 = false;
		}

		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private static IList<JoyButton> CreateButtons()
		{
			// Each entry is a button number and the left/top canvas point of its highlight.
			// Several buttons share a point, and entries at (0, 0) sit at the canvas origin.
			return new List<JoyButton>()
			{
				new JoyButton(1, 119, 53),
				new JoyButton(2, 0, 0),
				new JoyButton(3, 207, 47),
				new JoyButton(4, 207, 47),
				new JoyButton(5, 0, 0),
				new JoyButton(6, 0, 0),
				new JoyButton(7, 165, 40),
				new JoyButton(8, 0, 0),

				new JoyButton(9, 207, 199),
				new JoyButton(10, 207, 199),
				new JoyButton(11, 207, 199),
				new JoyButton(12, 207, 199),
				new JoyButton(13, 207, 199),

				new JoyButton(14, 0, 0),
				new JoyButton(15, 0, 0),
				new JoyButton(16, 253, 192),
				new JoyButton(17, 210, 120),
				new JoyButton(18, 210, 120),
				new JoyButton(19, 302, 261),
				new JoyButton(20, 302, 261),
				new JoyButton(21, 239, 87),
				new JoyButton(22, 246, 144),
				new JoyButton(23, 598, 140),
				new JoyButton(24, 0, 0),
				new JoyButton(25, 540, 120),
				new JoyButton(26, 540, 120),
				new JoyButton(27, 448, 261),
				new JoyButton(28, 448, 261),
				new JoyButton(29, 511, 87),
				new JoyButton(30, 504, 144),
				new JoyButton(31, 152, 140),
				new JoyButton(32, 0, 0),

				new JoyButton(33, 632, 53),
				new JoyButton(34, 0, 0),
				new JoyButton(35, 543, 47),
				new JoyButton(36, 543, 47),
				new JoyButton(37, 0, 0),
				new JoyButton(38, 0, 0),
				new JoyButton(39, 586, 40),
				new JoyButton(40, 0, 0),

				new JoyButton(41, 543, 199),
				new JoyButton(42, 543, 199),
				new JoyButton(43, 543, 199),
				new JoyButton(44, 543, 199),
				new JoyButton(45, 543, 199),

				new JoyButton(46, 0, 0),
				new JoyButton(47, 0, 0),
				new JoyButton(48, 497, 192),
			};
		}
	}

	/// <summary>
	/// One button highlight: its number, its canvas position and a visibility that starts hidden
	/// and is toggled by CubeWheel as reports arrive.
	/// </summary>
	public class JoyButton : INotifyPropertyChanged
	{
		public JoyButton(int index, double left, double top)
		{
			Index = index;
			Left = left;
			Top = top;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private int _index;
		public int Index
		{
			get => _index;
			set
			{
				if (_index == value) return;
				_index = value;
				RaisePropertyChanged();
			}
		}

		private double _top;
		public double Top
		{
			get => _top;
			set
			{
				if (_top == value) return;
				_top = value;
				RaisePropertyChanged();
			}
		}

		private double _left;
		public double Left
		{
			get => _left;
			set
			{
				if (_left == value) return;
				_left = value;
				RaisePropertyChanged();
			}
		}

		private Visibility _visibility = Visibility.Hidden;
		public Visibility Visibility
		{
			get => _visibility;
			set
			{
				if (_visibility == value) return;
				_visibility = value;
				RaisePropertyChanged();
			}
		}

		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
