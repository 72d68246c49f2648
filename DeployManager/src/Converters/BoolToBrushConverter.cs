/*
 * Maps a bool binding value to a Brush, black for true and red for false by default, and the
 * converter parameter can override the colours. The inverted subclass swaps the two cases. Colours
 * read from a parameter are stored in the instance fields, so they carry over into later
 * conversions that pass no parameter.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace DeployManager.Converters
{
	public class BoolToBrushConverter : IValueConverter
	{
		private Brush _trueBrush;
		private Brush _falseBrush;

		public BoolToBrushConverter()
		{
			_trueBrush = Brushes.Black;
			_falseBrush = Brushes.Red;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (!(value is bool))
			{
				throw new Exception("This converter only converts from boolean to Brush");
			}

			GetColors(parameter);
			return Convert((bool) value);
		}

		private void GetColors(object parameter)
		{
			var colors = parameter as string;
			if (string.IsNullOrEmpty(colors)) return;

			// A single colour such as "Gray" replaces only the false brush, while "Green|Gray"
			// sets the true brush and then the false one. Any segments after the second are
			// ignored.
			var split = colors.Split('|');
			var brushConverter = new BrushConverter();
			if (split.Length == 1)
			{
				_falseBrush = (Brush) brushConverter.ConvertFrom(split[0]);
				return;
			}
			_trueBrush = (Brush) brushConverter.ConvertFrom(split[0]);
			_falseBrush = (Brush) brushConverter.ConvertFrom(split[1]);
		}

		protected virtual Brush Convert(bool value)
		{
			if (value) return _trueBrush;
			return _falseBrush;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class InvertedBoolToBrushConverter : BoolToBrushConverter
	{
		protected override Brush Convert(bool value)
		{
			return base.Convert(!value);
		}
	}
}
