/*
 * Holds small display models for the wheel view: an id/name pair, square markers whose
 * constructors turn a center point into the top-left corner a canvas needs, and an editable
 * mapping row that notifies bindings when its values change.
 */
using System.ComponentModel;

namespace ObvaRo.SimHub.CubeDeviceExtension
{
	public class EncoderOption
	{
		public byte Id { get; }
		public string Name { get; }

		public EncoderOption(byte id, string name)
		{
			Id = id;
			Name = name;
		}
	}

	public class EncoderMarker
	{
		public const double Size = 30.0;

		public byte Id { get; }
		public string Name { get; }
		public double Left { get; }
		public double Top { get; }

		public EncoderMarker(byte id, string name, double centerX, double centerY)
		{
			Id = id;
			Name = name;
			// Subtracting half of Size centers the 30-unit square, so a center of (100, 60) gives
			// Left 85 and Top 45.
			Left = centerX - Size / 2;
			Top = centerY - Size / 2;
		}
	}

	public class DotMarker
	{
		public const double Size = 7.0;

		public double Left { get; }
		public double Top { get; }

		public DotMarker(double centerX, double centerY)
		{
			// The 7-unit dot is centered the same way, so a center of (10, 10) gives Left 6.5 and
			// Top 6.5.
			Left = centerX - Size / 2;
			Top = centerY - Size / 2;
		}
	}

	public class PositionMapEntry : INotifyPropertyChanged
	{
		private int _position;
		private int _firmwareIndex;
		private byte _targetId;

		public event PropertyChangedEventHandler PropertyChanged;

		public int Position
		{
			get => _position;
			set
			{
				// Assigning an equal value returns early, so bindings get no event when nothing
				// changes.
				if (_position == value) return;
				_position = value;
				// Label is derived from Position, so it has to be announced whenever Position
				// changes.
				RaisePropertyChanged(nameof(Label));
				RaisePropertyChanged(nameof(Position));
			}
		}

		public int FirmwareIndex
		{
			get => _firmwareIndex;
			set
			{
				if (_firmwareIndex == value) return;
				_firmwareIndex = value;
				RaisePropertyChanged(nameof(FirmwareIndex));
			}
		}

		public byte TargetId
		{
			get => _targetId;
			set
			{
				if (_targetId == value) return;
				_targetId = value;
				RaisePropertyChanged(nameof(TargetId));
			}
		}

		public string Label => $"Position {Position}";

		protected void RaisePropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
