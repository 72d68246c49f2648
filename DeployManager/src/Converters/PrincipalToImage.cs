/*
 * Turns a Principal into a 16-pixel-by-default icon for one-way bindings: groups get the users
 * image, user categories the single-user image, and ImageHelper loads the path at the requested
 * size.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DeployManager.Helpers;
using System.Windows.Media.Imaging;

namespace DeployManager.Converters
{
    public class PrincipalToImage : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Principal principal = value as Principal;
			if (principal == null)
				return null;

			int imageSize = 16;
			// Only a boxed int counts, so a XAML ConverterParameter such as "32" arrives as a
			// string and the size stays 16.
			if (parameter is int)
				imageSize = (int)parameter;


			// Categories not matched below leave this empty when it is passed to ImageHelper.
			string imageSource = string.Empty;

			switch (principal.Category)
			{
				case PrincipalCategory.LocalGroup:
					imageSource = "/Images/Users.png";
					break;

				case PrincipalCategory.GlobalGroup:
					imageSource = "/Images/Users.png";
					break;

				case PrincipalCategory.User:
					imageSource = "/Images/User.png";
					break;

				case PrincipalCategory.BuiltinUser:
					imageSource = "/Images/User.png";
					break;

				case PrincipalCategory.ManagedUser:
					imageSource = "/Images/User.png";
					break;

			}

			return ImageHelper.GetBitmapImage(imageSource, imageSize);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Icons cannot be mapped back to principals, so two-way bindings fail here.
			throw new NotSupportedException();
		}
	}

}
