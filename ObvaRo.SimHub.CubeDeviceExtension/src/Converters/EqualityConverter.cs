/*
 * Reports whether the first two bound values have the same string form. It returns false when
 * fewer than two values are given or either is null, and it only converts one way.
 */
using System;
using System.CodeDom;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObvaRo.SimHub.CubeDeviceExtension.Converters
{
	public class EqualityConverter : IMultiValueConverter
	{
		#region IMultiValueConverter Members

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values != null
				&& values.Length >= 2
				&& values[0] != null
				&& values[1] != null)
			{
				// Values after the second are ignored. The comparison is case-sensitive on
				// ToString output, so an enum value and the string of its name compare equal.
				return values[0].ToString() == values[1].ToString();
			}

			return false;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
