/*
 * Loads the fatal error window's XAML content; the crash handler creating it supplies the view
 * model holding the error text.
 */
using System.Windows;
using System;
namespace DeployManager.Views
{

    /// <summary>
    /// Interaction logic for FatalError.xaml
    /// </summary>
    public partial class FatalError
    {

        public FatalError()
        {
            this.InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

        }
    }
}
