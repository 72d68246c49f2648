using System.Windows.Input;
using DeployManager.Commands;

namespace DeployManager.ViewModels
{
    /// <summary>
    /// The tab of one store location: it shows the certificates of that location, or the form
    /// for a new certificate to be installed there.
    /// </summary>
    public class CertificateHostViewModel : TabViewModelBase
    {
        public CertificateHostViewModel(MainViewModel main, CertificatesViewModel certificates)
        {
            Main = main;
            Certificates = certificates;
            Header = certificates.Name;
            Current = certificates;

            NewCertificate = new DelegateCommand(() =>
            {
                Current = new NewCertificateViewModel("New certificate") { SelectedStoreLocation = Certificates.StoreLocation };
            });
            Back = new DelegateCommand(() => { Current = Certificates; });
        }

        public MainViewModel Main { get; private set; }
        public CertificatesViewModel Certificates { get; private set; }

        public ICommand NewCertificate { get; private set; }
        public ICommand Back { get; private set; }

        ViewModelBase _Current;
        /// <summary>
        /// The view model shown in the tab: the certificates or a NewCertificateViewModel.
        /// </summary>
        public ViewModelBase Current
        {
            get { return _Current; }
            set
            {
                _Current = value;
                OnPropertyChanged("Current");
            }
        }
    }
}
