/*
 * Builds a WPF image of the system shield icon by making a GDI icon at the requested square size,
 * converting it through its handle into a BitmapSource, and freezing the result before the icon is
 * disposed.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DeployManager.Helpers
{
    /// <summary>
    /// The Windows UAC shield icon as a WPF bitmap, 16 or 32 pixels wide.
    /// </summary>
    public class Shield
    {
        public enum IconSize
        {
            Small,
            Large
        }

        public Shield(IconSize size)
        {
            int pixels = size == IconSize.Small ? 16 : 32;
            using (var icon = new Icon(SystemIcons.Shield, pixels, pixels))
            {
                BitmapSource = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(pixels, pixels));
                // Freezing makes the bitmap read-only, so bindings on any thread can share one
                // instance.
                BitmapSource.Freeze();
            }
        }

        public BitmapSource BitmapSource { get; private set; }
    }
}
