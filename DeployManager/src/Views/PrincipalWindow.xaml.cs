/*
 * Dialog for choosing a principal. It creates its own PrincipalViewModel on initialization, which
 * InitializeComponent triggers, so the view model exists once construction ends;
 * SetInitialPrincipal and SelectedPrincipal forward to it. OK and Cancel set DialogResult, which
 * closes the window and needs it shown with ShowDialog.
 */
using System;
using System.Windows;
using DeployManager.ViewModels;

namespace DeployManager.Views
{
    public partial class PrincipalWindow
    {
        PrincipalViewModel _vm;
        public PrincipalWindow()
        {
            this.InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            _vm = new PrincipalViewModel();
            this.DataContext = this._vm;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        public Principal SelectedPrincipal
        {
            get { return _vm.SelectedPrincipal; }
        }

        public void SetInitialPrincipal(string principalName)
        {
            _vm.SetInitialPrincipal(principalName);
        }
    } 
}
