/*
 * Maps a bound number through y = a·x + B and back through x = (y − B) / a. Here a comes from the
 * converter parameter when that converts to double, and from A otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObvaRo.SimHub.CubeDeviceExtension.Converters
{
	public class LinearTransformConverter : IValueConverter
	{
		public double A { get; set; }
		public double B { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var a = GetDouble(parameter, A);
			var x = GetDouble(value, 0.0);
			return a * x + B;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var a = GetDouble(parameter, A);
			var y = GetDouble(value, 0.0);
			return (y - B) / a;
		}

		/// <summary>
		/// Null or unconvertible input falls back to the default, so a bad value counts as 0 and a
		/// bad parameter uses A. For example, with A=2 and B=1, 3 maps to 7 and 7 maps back to 3.
		/// </summary>
		private static double GetDouble(object parameter, double defaultValue)
		{
			if (parameter == null)
				return defaultValue;

			try
			{
				return System.Convert.ToDouble(parameter);
			}
			catch
			{
				return defaultValue;
			}
		}
	}
}
