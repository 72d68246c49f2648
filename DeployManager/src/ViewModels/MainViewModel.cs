/*
 * Builds the top-level model: one CertificatesViewModel per store location, each wrapped in a
 * CertificateHostViewModel tab that also receives this object as its owner. Tabs and Certificates
 * share the same order, so tab 0 shows the machine store and tab 1 the user store. About opens a
 * modal dialog.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DeployManager.Commands;
using DeployManager.Views;

namespace DeployManager.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        #region public properties
        public ObservableCollection<CertificatesViewModel> Certificates { get; private set; }
        public ICommand About { get; private set; }
        #endregion

        #region tabviewmodel
        /// <summary>
        /// Kept private and exposed only through Tabs, so callers cannot replace the collection
        /// itself.
        /// </summary>
        private ObservableCollection<TabViewModelBase> _tabs;
        #endregion

        #region constructors
        /// <summary>
        /// Index 0 is the machine store and index 1 the user store; the tabs rely on this order.
        /// </summary>
        public MainViewModel()
        {
            Certificates = new ObservableCollection<CertificatesViewModel>();
            Certificates.Add(new CertificatesViewModel("Local Machine", System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine));
            Certificates.Add(new CertificatesViewModel("Current User", System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser));

            this._tabs = new ObservableCollection<TabViewModelBase>();
            this._tabs.Add(new CertificateHostViewModel(this, this.Certificates[0]));
            this._tabs.Add(new CertificateHostViewModel(this, this.Certificates[1]));

            // ShowDialog blocks until the About window closes, and setting Owner ties the dialog
            // to the main window.
            About = new DelegateCommand(() => new About { Owner = Application.Current.MainWindow }.ShowDialog());
        }

        /// <summary>
        /// Returns the same ObservableCollection instance, so items added or removed through this
        /// IList still notify bound views.
        /// </summary>
        public IList<TabViewModelBase> Tabs
        {
            get
            {
                return _tabs;
            }
        }
        #endregion
    }
}
