/*
 * Presents the certificate stores of one store location as eight root trees, and keeps a text
 * filter on them in sync. Setting StoreLocation, including from the constructor, rebuilds all
 * roots through LoadData. LoadData loads each root, subscribes to its property changes and
 * reapplies the current filter. A root that raises IsSelected becomes SelectedStore. Changing
 * FilterText or IsReverseFilter pushes both values to every root through ApplyFilter.
 */
using DeployManager.Commands;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DeployManager.ViewModels
{
    public class CertificatesViewModel : ViewModelBase
    {
        #region Roots

        public ObservableCollection<RootTreeViewModel> Roots { get; private set; }

        public ICommand Refresh { get; private set; }

        StoreLocation _StoreLocation;
        public StoreLocation StoreLocation
        {
            get { return _StoreLocation; }
            set
            {
                _StoreLocation = value;
                // Every assignment reloads all stores, even when the location has not changed.
                LoadData();
            }
        }

        public CertificatesViewModel(string name, StoreLocation location)
        {
            Name = name;
            // LoadData runs here, while FilterText is still null, so its first filter pass
            // disables RemoveFilter and passes null to each root.
            StoreLocation = location;
            Refresh = new DelegateCommand(() => { LoadData(); });
            // Clearing the text and then the reverse flag applies the filter twice, once from each
            // setter.
            RemoveFilter = new DelegateCommand(() => {
                FilterText = string.Empty;
                IsReverseFilter = false;
            });
        }

        /// <summary>
        /// Replaces Roots with new trees and raises the change for Roots, so views bound to it show
        /// the new stores. The first store is selected so that SelectedStore is never null after a
        /// load.
        /// </summary>
        public void LoadData()
        {
            Roots = new ObservableCollection<RootTreeViewModel>();
            Roots.Add(new RootTreeViewModel(this, StoreName.My));
            Roots.Add(new RootTreeViewModel(this, StoreName.Root));
            Roots.Add(new RootTreeViewModel(this, StoreName.TrustedPeople));
            Roots.Add(new RootTreeViewModel(this, StoreName.CertificateAuthority));
            Roots.Add(new RootTreeViewModel(this, StoreName.AuthRoot));
            Roots.Add(new RootTreeViewModel(this, StoreName.TrustedPublisher));
            Roots.Add(new RootTreeViewModel(this, StoreName.AddressBook));
            Roots.Add(new RootTreeViewModel(this, StoreName.Disallowed));
            OnPropertyChanged("Roots");

            foreach (var root in Roots)
            {
                root.LoadData();
                // The handler is attached only after root.LoadData, so IsSelected changes raised
                // while a root loads never reach SelectedStore.
                root.PropertyChanged += new PropertyChangedEventHandler(root_PropertyChanged);
            }

            Roots[0].IsSelected = true;

            // A filter that was set before a reload still applies to the new trees.
            RefreshFilter(FilterText);
        }

        string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Only IsSelected changes matter, and the root that raised one becomes SelectedStore. A
        /// sender that is not a RootTreeViewModel sets it to null.
        /// </summary>
        void root_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                SelectedStore = sender as RootTreeViewModel;
            }
        }

        RootTreeViewModel _SelectedStore;
        public RootTreeViewModel SelectedStore
        {
            get { return _SelectedStore; }
            set
            {
                _SelectedStore = value;
                OnPropertyChanged("SelectedStore");
            }
        }

        #endregion

        #region Filter

        public ICommand RemoveFilter { get; set; }

        string _filterText;
        public string FilterText
        {
            get { return _filterText; }
            set
            {
                _filterText = value;
                RefreshFilter(value);
                OnPropertyChanged("FilterText");
            }
        }

        /// <summary>
        /// Null and empty text both disable RemoveFilter. Every root then receives the text
        /// together with the current reverse flag.
        /// </summary>
        private void RefreshFilter(string text)
        {
            if (string.IsNullOrEmpty(text))
                IsRemoveFilterEnabled = false;
            else
                IsRemoveFilterEnabled = true;

            foreach (var item in Roots)
            {
                item.ApplyFilter(text, IsReverseFilter);
            }
        }

        bool _isRemoveFilterEnabled;
        public bool IsRemoveFilterEnabled
        {
            get { return _isRemoveFilterEnabled; }
            set
            {
                _isRemoveFilterEnabled = value;
                OnPropertyChanged("IsRemoveFilterEnabled");
            }
        }
        
        bool _isReverseFilter;
        public bool IsReverseFilter
        {
            get { return _isReverseFilter; }
            set
            {
                // The field must be stored first, because RefreshFilter reads the new flag through
                // the property.
                _isReverseFilter = value;
                RefreshFilter(FilterText);
                OnPropertyChanged("IsReverseFilter");
            }
        }

        #endregion
    }
}
