/*
 * Loads the main window's XAML content; the startup code creating it assigns a MainViewModel as
 * DataContext.
 */
using System.Windows;
using DeployManager.ViewModels;
using System;

namespace DeployManager.Views
{
    public partial class MainView
    {
        public MainView()
        {
            this.InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }
    }
}
