/*
 * Backs a form that creates a self-signed certificate from an X500 name, validity dates and a list
 * of subject alternative names, then saves it as a PFX file or installs it into chosen stores.
 * Checkbox properties for key storage flags and store names feed summary strings through the
 * OnPropertyChanged override. That override also recomputes the FlagStorage value used on install.
 * SANOption entries gather in SANNames through the add, remove and clear commands, and SANList
 * holds their text summary. SaveAs and Store both validate the name first, build through
 * CertificateBuilder and report the outcome in StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using DeployManager.Commands;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Cyvoto.CertManager;
using Microsoft.Win32;
using System.Linq;
using System.Collections.ObjectModel;

namespace DeployManager.ViewModels
{
    public class NewCertificateViewModel : ViewModelBase
    {
        public NewCertificateViewModel(string name)
        {
            // Each flag setter recomputes FlagStorage and FlagOptions. After these six lines they
            // hold MachineKeySet | Exportable | PersistKeySet and the text "Machine, Exportable,
            // Persist".
            FlagDefaultKeySet = false;
            FlagUserKeySet = false;
            FlagMachineKeySet = true;
            FlagExportable = true;
            FlagUserProtected = false;
            FlagPersistKeySet = true;

            // Checks the My and Root stores, so StoreNameOptions reads "My, Root".
            // SelectedStoreLocation does not start with StoreName, so setting it triggers no
            // summary refresh.
            StoreNameMy = true;
            StoreNameRoot = true;
            SelectedStoreLocation = StoreLocation.LocalMachine;

            // Validity starts at midnight of today's local date and ends at midnight on the same
            // calendar date two years later.
            var now = DateTime.Now;
            ValidityStart = new DateTime(now.Year, now.Month, now.Day);
            ValidityEnd = ValidityStart.AddYears(2);

            // The command parameter is the PasswordBox itself, so the password is read from the
            // control when the command runs.
            SaveAs = new DelegateCommand<PasswordBox>(SaveAsAction);
            Store = new DelegateCommand(StoreAction);
            IsPasswordBoxEnabled = true;

            Name = name;

            // Only these three types are offered to the user. None, which Update_CanAddSAN
            // rejects, is not among them.
            AlternateNameTypeValues = new AlternateNameType[]
            {
                AlternateNameType.DnsName, AlternateNameType.Url, AlternateNameType.Rfc822Name
            };
            CurrentSANType = AlternateNameType.DnsName;

            // SANNames must exist before Update_SANList runs, and that call starts SANList as
            // "(empty)".
            SANNames = new ObservableCollection<SANOption>();
            RemoveCurrentSAN = new DelegateCommand<SANOption>((SANOption o) => { RemoveCurrentSANAction(o); });
            ClearAllSANs = new DelegateCommand(() => { ClearAllSANsAction(); });
            AddSAN = new DelegateCommand(() => { AddSANAction(); });
            Update_SANList();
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


        #region SaveAs

        
        public ICommand SaveAs { get; private set; }

        /// <summary>
        /// Nothing reaches the disk until the user confirms a file name in the dialog.
        /// </summary>
        private void SaveAsAction(PasswordBox control)
        {
            try
            {
                // An invalid name stops here with a status message, before any certificate is
                // built.
                if (!Validate(X500Name))
                {
                    StatusMessage = "X500 name is not correct";
                    return;
                }

                var builder = new CertificateBuilder();
                // Every entry in SANNames goes into the certificate as a name and type pair, in
                // list order.
                builder.SubjectAlternativeNames.AddRange(GetSubjectAlternativeNames());

                byte[] certificateBlob;
                // An empty or whitespace-only password picks the overload without one. Otherwise
                // the untrimmed password is passed, so leading or trailing spaces stay part of it.
                if (control.Password.Trim().Length == 0)
                    certificateBlob = builder.CreateSelfSignCertificatePfx(
                        X500Name,
                        ValidityStart,
                        ValidityEnd);
                else
                    certificateBlob = builder.CreateSelfSignCertificatePfx(
                        X500Name,
                        ValidityStart,
                        ValidityEnd,
                        control.Password);

                // file dialog
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Certificate (*.pfx)|*.pfx|Certificate (*.p12)|*.p12|All Files|*.*";

                // ShowDialog returns a nullable bool, so only an explicit confirm writes the file.
                // Cancelling leaves StatusMessage unchanged and the built blob is dropped.
                if (saveFileDialog.ShowDialog(App.Current.MainWindow) == true)
                {
                    // WriteAllBytes replaces any existing file at the chosen path.
                    File.WriteAllBytes(saveFileDialog.FileName, certificateBlob);
                    StatusMessage = "Done!";
                }
            }
            catch (Exception e)
            {
                // A failure in building, in the dialog or in the write is traced and reported with
                // the same status text.
                System.Diagnostics.Trace.WriteLine(e.ToString());
                StatusMessage = "Save operation failed!";
            }
        }

        #endregion

        #region Store

        public ICommand Store { get; private set; }

        /// <summary>
        /// Builds one blob and installs that same blob into every checked store at
        /// SelectedStoreLocation. The stores are handled in the fixed order below, which differs
        /// from the order in StoreNameOptions.
        /// </summary>
        private void StoreAction()
        {
            try
            {
                if (!Validate(X500Name))
                {
                    StatusMessage = "X500 name is not correct";
                    return;
                }

                var builder = new CertificateBuilder();
                builder.SubjectAlternativeNames.AddRange(GetSubjectAlternativeNames());
                // Unlike SaveAs, no password is given. Each install uses FlagStorage as last
                // recomputed from the flag checkboxes.
                var certificateBlob = builder.CreateSelfSignCertificatePfx(
                        X500Name,
                        ValidityStart,
                        ValidityEnd);

                // Installs run in sequence. If one throws, the later stores are skipped, earlier
                // installs stay in place, and the status reports a failure. With no store checked
                // nothing is installed, and the status still reads Done!.
                if (StoreNameAddressBook)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.AddressBook,
                        SelectedStoreLocation);
                }
                if (StoreNameAuthRoot)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.AuthRoot,
                        SelectedStoreLocation);
                }
                if (StoreNameCertificateAuthority)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.CertificateAuthority,
                        SelectedStoreLocation);
                }
                if (StoreNameDisallowed)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.Disallowed,
                        SelectedStoreLocation);
                }
                if (StoreNameMy)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.My,
                        SelectedStoreLocation);
                }
                if (StoreNameRoot)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.Root,
                        SelectedStoreLocation);
                }
                if (StoreNameTrustedPeople)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.TrustedPeople,
                        SelectedStoreLocation);
                }
                if (StoreNameTrustedPublisher)
                {
                    InstallCertificate(
                        certificateBlob,
                        FlagStorage,
                        System.Security.Cryptography.X509Certificates.StoreName.TrustedPublisher,
                        SelectedStoreLocation);
                }
                StatusMessage = "Done!";
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                StatusMessage = "One or more import operations failed";
            }
        }

        /// <summary>
        /// Converts each SANOption to a name and type tuple, keeping list order, for
        /// CertificateBuilder.SubjectAlternativeNames.
        /// </summary>
        private List<Tuple<string, AlternateNameType>> GetSubjectAlternativeNames()
        {
            return SANNames.Select(c => c.GetTuple()).ToList();
        }

        /// <summary>
        /// Runs the ForceElevation command before each install, then installs under FriendlyName
        /// and asks the main window mediator to refresh that store. The refresh uses
        /// SelectedStoreLocation, which equals location for every call made from StoreAction.
        /// </summary>
        private X509Certificate2 InstallCertificate(byte[] CertificateBlob, X509KeyStorageFlags Flags, StoreName name, StoreLocation location)
        {
            ForceElevation.Execute(null);
            X509Certificate2 certificate = CertificateWrapper.InstallCertificate(CertificateBlob, FriendlyName, Flags, name, location);
            MainWindowMediator.Instance.TriggerRefreshStore(name, SelectedStoreLocation);
            return certificate;
        }

        #endregion

        #region X500 Name

        string _X500Name;
        /// <summary>
        /// The name is only checked when saving or storing, through Validate, and not when it is
        /// set.
        /// </summary>
        public string X500Name
        {
            get { return _X500Name; }
            set
            {
                _X500Name = value;
                OnPropertyChanged("X500Name");
            }
        }

        #endregion

        #region Validity

        DateTime _ValidityStart;
        public DateTime ValidityStart
        {
            get { return _ValidityStart; }
            set
            {
                _ValidityStart = value;
                OnPropertyChanged("ValidityStart");
            }
        }

        DateTime _ValidityEnd;
        public DateTime ValidityEnd
        {
            get { return _ValidityEnd; }
            set
            {
                _ValidityEnd = value;
                OnPropertyChanged("ValidityEnd");
            }
        }

        #endregion

        #region Password

        bool _IsPasswordBoxEnabled;
        public bool IsPasswordBoxEnabled
        {
            get { return _IsPasswordBoxEnabled; }
            set
            {
                _IsPasswordBoxEnabled = value;
                OnPropertyChanged("IsPasswordBoxEnabled");
            }
        }

        #endregion

        #region Flags

        #region Properties

        /// <summary>
        /// Only RefreshFlagOptions assigns this field, so it matches the checkboxes once any flag
        /// setter has run.
        /// </summary>
        X509KeyStorageFlags FlagStorage;

        bool _FlagDefaultKeySet;
        public bool FlagDefaultKeySet
        {
            get { return _FlagDefaultKeySet; }
            set
            {
                _FlagDefaultKeySet = value;
                OnPropertyChanged("FlagDefaultKeySet");
            }
        }

        bool _FlagUserKeySet;
        public bool FlagUserKeySet
        {
            get { return _FlagUserKeySet; }
            set
            {
                _FlagUserKeySet = value;
                OnPropertyChanged("FlagUserKeySet");
            }
        }

        bool _FlagMachineKeySet;
        public bool FlagMachineKeySet
        {
            get { return _FlagMachineKeySet; }
            set
            {
                _FlagMachineKeySet = value;
                OnPropertyChanged("FlagMachineKeySet");
            }
        }

        bool _FlagExportable;
        public bool FlagExportable
        {
            get { return _FlagExportable; }
            set
            {
                _FlagExportable = value;
                OnPropertyChanged("FlagExportable");
            }
        }

        bool _FlagUserProtected;
        public bool FlagUserProtected
        {
            get { return _FlagUserProtected; }
            set
            {
                _FlagUserProtected = value;
                OnPropertyChanged("FlagUserProtected");
            }
        }

        bool _FlagPersistKeySet;
        public bool FlagPersistKeySet
        {
            get { return _FlagPersistKeySet; }
            set
            {
                _FlagPersistKeySet = value;
                OnPropertyChanged("FlagPersistKeySet");
            }
        }
        
        string _FlagOptions;
        public string FlagOptions
        {
            get { return _FlagOptions; }
            set
            {
                _FlagOptions = value;
                OnPropertyChanged("FlagOptions");
            }
        }

        /// <summary>
        /// Rebuilds FlagStorage and the FlagOptions summary from the six checkboxes. DefaultKeySet
        /// is the zero value, so the result is just the OR of the other checked flags. For example,
        /// User and Exportable checked give UserKeySet | Exportable and the text "User,
        /// Exportable".
        /// </summary>
        private void RefreshFlagOptions()
        {
            var items = new List<string>();

            // Starting again from DefaultKeySet drops any flag whose checkbox was unchecked since
            // the last run.
            FlagStorage = X509KeyStorageFlags.DefaultKeySet;
            if (FlagDefaultKeySet)
            {
                items.Add("Default");
                FlagStorage |= X509KeyStorageFlags.DefaultKeySet;
            }
            if (FlagUserKeySet)
            {
                items.Add("User");
                FlagStorage |= X509KeyStorageFlags.UserKeySet;
            }
            if (FlagMachineKeySet)
            {
                items.Add("Machine");
                FlagStorage |= X509KeyStorageFlags.MachineKeySet;
            }
            if (FlagExportable)
            {
                items.Add("Exportable");
                FlagStorage |= X509KeyStorageFlags.Exportable;
            }
            if (FlagUserProtected)
            {
                items.Add("UserProtected");
                FlagStorage |= X509KeyStorageFlags.UserProtected;
            }
            if (FlagPersistKeySet)
            {
                items.Add("Persist");
                FlagStorage |= X509KeyStorageFlags.PersistKeySet;
            }

            // With every box unchecked the summary is an empty string and FlagStorage stays
            // DefaultKeySet.
            this.FlagOptions = String.Join(", ", items.ToArray());
        }

        #endregion

        #endregion

        #region Store Name
        
        #region Properties

        bool _StoreNameAddressBook;
        public bool StoreNameAddressBook
        {
            get { return _StoreNameAddressBook; }
            set
            {
                _StoreNameAddressBook = value;
                OnPropertyChanged("StoreNameAddressBook");
            }
        }

        bool _StoreNameAuthRoot;
        public bool StoreNameAuthRoot
        {
            get { return _StoreNameAuthRoot; }
            set
            {
                _StoreNameAuthRoot = value;
                OnPropertyChanged("StoreNameAuthRoot");
            }
        }

        bool _StoreNameCertificateAuthority;
        public bool StoreNameCertificateAuthority
        {
            get { return _StoreNameCertificateAuthority; }
            set
            {
                _StoreNameCertificateAuthority = value;
                OnPropertyChanged("StoreNameCertificateAuthority");
            }
        }

        bool _StoreNameDisallowed;
        public bool StoreNameDisallowed
        {
            get { return _StoreNameDisallowed; }
            set
            {
                _StoreNameDisallowed = value;
                OnPropertyChanged("StoreNameDisallowed");
            }
        }

        bool _StoreNameMy;
        public bool StoreNameMy
        {
            get { return _StoreNameMy; }
            set
            {
                _StoreNameMy = value;
                OnPropertyChanged("StoreNameMy");
            }
        }

        bool _StoreNameRoot;
        public bool StoreNameRoot
        {
            get { return _StoreNameRoot; }
            set
            {
                _StoreNameRoot = value;
                OnPropertyChanged("StoreNameRoot");
            }
        }

        bool _StoreNameTrustedPeople;
        public bool StoreNameTrustedPeople
        {
            get { return _StoreNameTrustedPeople; }
            set
            {
                _StoreNameTrustedPeople = value;
                OnPropertyChanged("StoreNameTrustedPeople");
            }
        }

        bool _StoreNameTrustedPublisher;
        public bool StoreNameTrustedPublisher
        {
            get { return _StoreNameTrustedPublisher; }
            set
            {
                _StoreNameTrustedPublisher = value;
                OnPropertyChanged("StoreNameTrustedPublisher");
            }
        }

        string _StoreNameOptions;
        public string StoreNameOptions
        {
            get { return _StoreNameOptions; }
            set
            {
                _StoreNameOptions = value;
                OnPropertyChanged("StoreNameOptions");
            }
        }

        /// <summary>
        /// Lists the checked stores in this fixed order. For example, Root and Disallowed checked
        /// give "Root, Disallowed", and nothing checked gives an empty string.
        /// </summary>
        private void RefreshStoreNameOptions()
        {
            var items = new List<string>();

            if (StoreNameMy)
            {
                items.Add("My");
            }
            if (StoreNameRoot)
            {
                items.Add("Root");
            }
            if (StoreNameTrustedPeople)
            {
                items.Add("TrustedPeople");
            }
            if (StoreNameCertificateAuthority)
            {
                items.Add("CertificateAuthority");
            }
            if (StoreNameAuthRoot)
            {
                items.Add("AuthRoot");
            }
            if (StoreNameTrustedPublisher)
            {
                items.Add("TrustedPublisher");
            }
            if (StoreNameAddressBook)
            {
                items.Add("AddressBook");
            }
            if (StoreNameDisallowed)
            {
                items.Add("Disallowed");
            }

            this.StoreNameOptions = String.Join(", ", items.ToArray());
        }

        #endregion
        
        #region Store Location

        /// <summary>
        /// Location used for every install and for the store refresh that follows each one.
        /// </summary>
        StoreLocation _SelectedStoreLocation;
        public StoreLocation SelectedStoreLocation
        {
            get { return _SelectedStoreLocation; }
            set
            {
                _SelectedStoreLocation = value;
                OnPropertyChanged("SelectedStoreLocation");
            }
        }

        #endregion
        

        #endregion

        #region FriendlyName

        string _friendlyName;
        /// <summary>
        /// Passed to every install in StoreAction; the PFX file written by SaveAs is built without
        /// it.
        /// </summary>
        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                _friendlyName = value;
                OnPropertyChanged("FriendlyName");
            }
        }

        #endregion

        #region OnPropertyChanged

        /// <summary>
        /// Any change whose name starts with Flag or StoreName refreshes the matching summary, so a
        /// new property with either prefix joins the refresh automatically. The summary names
        /// themselves are excluded, because setting them raises this method again and would
        /// otherwise recurse without end.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName.StartsWith("Flag") && propertyName != "FlagOptions")
                RefreshFlagOptions();

            if (propertyName.StartsWith("StoreName") && propertyName != "StoreNameOptions")
                RefreshStoreNameOptions();
        }

        #endregion

        #region Private

        /// <summary>
        /// Parsing the name with X500DistinguishedName is the whole check. Any exception, including
        /// the one thrown for null, counts as invalid.
        /// </summary>
        private bool Validate(string X500Name)
        {
            try
            {
                new X500DistinguishedName(X500Name);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        #endregion
    
        #region SAN

        /// <summary>
        /// Values offered for CurrentSANType, assigned once in the constructor.
        /// </summary>
        public AlternateNameType[] AlternateNameTypeValues { get; private set; }
        public ObservableCollection<SANOption> SANNames { get; set; }

        

        #region Commands
        public ICommand RemoveCurrentSAN { get; private set; }
        public ICommand ClearAllSANs { get; private set; }
        public ICommand AddSAN { get; private set; }
        #endregion

        #region SANToAdd
        string _sANToAdd;
        public string SANToAdd
        {
            get
            {
                return _sANToAdd;
            }
            set
            {
                _sANToAdd = value;
                // CanAddSAN is updated before the SANToAdd change is raised, so listeners reacting
                // to SANToAdd already see the matching CanAddSAN.
                SANToAddChanged();
                OnPropertyChanged("SANToAdd");
            }
        }

        private void SANToAddChanged()
        {
            Update_CanAddSAN();
        }

        #endregion

        #region CanAddSAN
        bool _canAddSAN;
        public bool CanAddSAN
        {
            get
            {
                return _canAddSAN;
            }
            set
            {
                _canAddSAN = value;
                OnPropertyChanged("CanAddSAN");
            }
        }
        #endregion

        #region CurrentSANType
        AlternateNameType _currentSANType;
        public AlternateNameType CurrentSANType
        {
            get
            {
                return _currentSANType;
            }
            set
            {
                _currentSANType = value;
                // A type change also rechecks CanAddSAN, so setting None, for example from code,
                // disables adding.
                CurrentSANTypeChanged();
                OnPropertyChanged("CurrentSANType");
            }
        }

        private void CurrentSANTypeChanged()
        {
            Update_CanAddSAN();
        }
        #endregion

        /// <summary>
        /// Adding is allowed only when there is text and a name type other than None.
        /// </summary>
        private void Update_CanAddSAN()
        {
            // Null and empty text both count as no text, but whitespace-only text is accepted.
            if (string.IsNullOrEmpty(SANToAdd) || CurrentSANType == AlternateNameType.None)
                CanAddSAN = false;
            else
                CanAddSAN = true;
        }

        #region SANList
        string _sANList;
        public string SANList
        {
            get
            {
                return _sANList;
            }
            set
            {
                _sANList = value;
                OnPropertyChanged("SANList");
            }
        }
        #endregion

        private void RemoveCurrentSANAction(SANOption o)
        {
            // SANOption does not override Equals, so Remove matches by reference. Only the passed
            // instance goes, even if another entry has the same name and type.
            SANNames.Remove(o);
            Update_SANList();
        }

        private void ClearAllSANsAction()
        {
            SANNames.Clear();
            Update_SANList();
        }

        private void AddSANAction()
        {
            // Does nothing while adding is disabled. SANToAdd is not cleared, so repeating the
            // command adds another entry with the same name and type.
            if (CanAddSAN)
            {
                SANNames.Add(new SANOption(SANToAdd, CurrentSANType));
                Update_SANList();
            }
        }

        /// <summary>
        /// Only names appear in the summary, not types. Entries alpha and beta give "alpha, beta",
        /// and an empty list gives "(empty)".
        /// </summary>
        private void Update_SANList()
        {
            if (SANNames.Count == 0)
                this.SANList = "(empty)";
            else
                this.SANList = string.Join(", ", SANNames.Select(c => c.Name));
        }

        #endregion
    }

    /// <summary>
    /// Holds one subject alternative name as entered, with its text and type. ToString shows both,
    /// for example "DnsName: alpha".
    /// </summary>
    public class SANOption
    {
        public SANOption(string name, AlternateNameType type)
        {
            this.Name = name;
            this.Type = type;
        }
        public string Name { get; set; }
        public AlternateNameType Type { get; set; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", this.Type, this.Name);
        }

        /// <summary>
        /// Returns a new tuple on each call, in the name and type shape that
        /// GetSubjectAlternativeNames passes to CertificateBuilder.
        /// </summary>
        public Tuple<string, AlternateNameType> GetTuple()
        {
            return new Tuple<string,AlternateNameType>(Name, Type);
        }
    }
}
