/*
 * Builds WPF images from a relative resource URI at a given width. GetImage wraps GetBitmapImage
 * in a uniformly stretched Image control, and the bitmap is decoded at the width truncated to an
 * int, so 120.7 decodes at 120 pixels.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DeployManager.Helpers
{
	public static class ImageHelper
	{
		public static BitmapImage GetBitmapImage(string resourceName, double width)
		{
			var image = new BitmapImage();
			image.BeginInit();
			image.UriSource = new Uri(resourceName, UriKind.Relative);
			image.DecodePixelWidth = (int) width;
			image.EndInit();

			return image;
		}

		public static Image GetImage(string resourceName, double width)
		{
			var image = new Image();
			image.Width = width;
			image.Stretch = Stretch.Uniform;

			image.Source = GetBitmapImage(resourceName, width);

			return image;
		}
	}
}
