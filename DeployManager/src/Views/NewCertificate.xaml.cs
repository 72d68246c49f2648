/*
 * Code-behind for the new-certificate user control: the constructor builds its XAML content, and
 * OnInitialized adds nothing beyond the base behavior.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DeployManager.Views
{
    /// <summary>
    /// Interaction logic for NewCertificate.xaml
    /// </summary>
    public partial class NewCertificate : UserControl
    {
        public NewCertificate()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }
    }
}
