/*
 * Code-behind for the About window. Once the window is initialized, its data context becomes an
 * AboutViewModel that receives the window itself.
 */
using System.Windows;
using DeployManager.ViewModels;

namespace DeployManager.Views
{
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            DataContext = new AboutViewModel(this);
        }
    }
}
