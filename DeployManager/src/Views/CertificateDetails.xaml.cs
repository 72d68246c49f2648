/*
 * Code-behind for a WPF user control whose constructor only loads its XAML layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace DeployManager.Views
{
    /// <summary>
    /// Interaction logic for CertificateDetails.xaml
    /// </summary>
    public partial class CertificateDetails : UserControl
    {
        public CertificateDetails()
        {
            InitializeComponent();
        }
    }
}
