/*
 * Code-behind for the certificates user control; it only loads its markup and adds nothing to
 * initialization.
 */
using System.Windows;
using System.Windows.Controls;

namespace DeployManager.Views
{
	public partial class CertificatesView : UserControl
	{
		public CertificatesView()
		{
			InitializeComponent();
		}

		protected override void OnInitialized(System.EventArgs e)
		{
			base.OnInitialized(e);
		}
	}
}
