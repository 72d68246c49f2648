using System;
using System.Globalization;
using System.Windows.Data;
using DeployManager.ViewModels;

namespace DeployManager.Converters
{
    /// <summary>
    /// Passes the view model through to the ToolBarTray, except a NewCertificateViewModel which becomes null
    /// </summary>
    public class ToolbarDataContextConverter : IValueConverter
    {
        /// <summary>
        /// Hides the toolbar for a new certificate still being created by giving it no data
        /// context.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is NewCertificateViewModel) return null;
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
