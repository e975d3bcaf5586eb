/*
 * Binds an enum to a boolean: Convert reports whether the value's text matches the parameter,
 * ignoring case, and ConvertBack turns true into the enum member named by the parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObvaRo.SimHub.CubeDeviceExtension.Converters
{
	public class EnumToBooleanConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null || parameter == null)
				return false;

			return value.ToString().Equals(parameter.ToString(), StringComparison.InvariantCultureIgnoreCase);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (parameter == null)
			{
				return Binding.DoNothing;
			}

			// A false value yields DoNothing, so the source keeps whichever member was last set to
			// true.
			if (value is true)
			{
				return Enum.Parse(targetType, parameter.ToString());
			}

			return Binding.DoNothing;
		}

		#endregion
	}
}
