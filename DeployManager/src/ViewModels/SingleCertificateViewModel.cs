/*
 * Presents one X509Certificate2 as a node under a RootTreeViewModel. Its read-only properties
 * format names, dates and extensions from Current on every read, while ExtensionPairs is filled
 * once as name/value rows. Store commands take the store name from Root and the location from
 * Root.Host, then find the certificate by thumbprint through CertificateWrapper to open its
 * folder, set file permissions or delete it. Other commands verify its chain, copy text built from
 * it to the clipboard, or pick a principal. Results reach the user through StatusMessage or
 * message boxes, and elevation changes make Filename be re-read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using DeployManager.Commands;
using DeployManager.Views;
using Cyvoto.CertManager;
using System;

namespace DeployManager.ViewModels
{
    public class SingleCertificateViewModel : ViewModelBase
    {
        #region fields
        /// <summary>
        /// Backing field for PrincipalName; it stays null until the constructor assigns the default
        /// account.
        /// </summary>
        string _PrincipalName;
        #endregion

        #region public properties
        /// <summary>
        /// Parent node that supplies StoreName and, through Host, the StoreLocation used by every
        /// store lookup in the commands.
        /// </summary>
        public RootTreeViewModel Root { get; private set; }
        /// <summary>
        /// Set only in the constructor, and every display property reads it on each get, so only
        /// ExtensionPairs holds a copy of its data.
        /// </summary>
        public X509Certificate2 Current { get; private set; }
        public ICommand OpenFolder { get; private set; }
        public ICommand AddPermissions { get; private set; }
        public ICommand CopyOnClipboard { get; private set; }
        public ICommand VerifyChain { get; private set; }
        public ICommand Remove { get; private set; }
        public ICommand PrincipalPickerWindow { get; private set; }

        #endregion


        #region constructors
        /// <summary>
        /// Extension pairs are built once here; they are not rebuilt when the certificate or
        /// elevation changes.
        /// </summary>
        public SingleCertificateViewModel(RootTreeViewModel root, X509Certificate2 certificate)
        {
            // The collection must exist before RebuildExtensionsPairs runs, since that method
            // calls Clear and Add on it.
            this.ExtensionPairs = new ObservableCollection<CertificateExtensionPair>();
            this.Root = root;
            this.Current = certificate;
            // Runs after Current is assigned, because Name and the extension loop both read
            // Current.
            RebuildExtensionsPairs();

            OpenFolder = new DelegateCommand(OpenFolderAction);
            AddPermissions = new DelegateCommand(AddPermissionsAction);
            // The string parameter lets the four copy menu entries share one command, told apart
            // by their CommandParameter.
            CopyOnClipboard = new DelegateCommand<string>(CopyOnClipboardAction);
            VerifyChain = new DelegateCommand(VerifyChainAction);
            Remove = new DelegateCommand(RemoveAction);
            PrincipalPickerWindow = new DelegateCommand(PrincipalPickerWindowAction);

            // Default account offered for file permissions until the picker replaces it.
            PrincipalName = "builtin\\users";

            // The commands must be assigned before these entries are built, since each entry is
            // constructed with one of them. Each copy entry's CommandParameter must match a case
            // label in CopyOnClipboardAction exactly.
            Menus.Add(new MenuViewModel(this.CopyOnClipboard) { Name = "Copy thumbprint", CommandParameter = "Thumbprint", ToolTipText = "Copy the certificate thumbprint on the clipboard", ImageSource = "\\Images\\CopyHS.png" });
            Menus.Add(new MenuViewModel(this.CopyOnClipboard) { Name = "Copy WCF tag (thumbprint)", CommandParameter = "CertificateReferenceByThumbPrint", ToolTipText = "Copy the WCF tag certificateReference using thumbprint", ImageSource = "\\Images\\CopyHS.png" });
            Menus.Add(new MenuViewModel(this.CopyOnClipboard) { Name = "Copy WCF tag (name)", CommandParameter = "CertificateReferenceByName", ToolTipText = "Copy the WCF tag certificateReference using canonical name", ImageSource = "\\Images\\CopyHS.png" });
            Menus.Add(new MenuViewModel(this.CopyOnClipboard) { Name = "Copy WCF Identity", CommandParameter = "Identity", ToolTipText = "Copy the uuencoded public key on the clipboard", ImageSource = "\\Images\\157_GetPermission_16x16_72.png" });
            Menus.Add(new MenuViewModel(this.VerifyChain) { Name = "Verify certificate chain", ToolTipText = "Verify the complete certificate chain", ImageSource = "\\Images\\Certificate.png" });
            Menus.Add(new SeparatorViewModel());
            Menus.Add(new ElevatedMenuViewModel(this.Remove) { Name = "Remove certificate (delete)", ToolTipText = "Delete the certificate from this store", ImageSource = "\\Images\\delete_16x.png"});

            // Elevation changes the answer of Filename, so the binding is told to re-read it.
            Elevation.ElevationChanged += new EventHandler(RefreshItemsIfElevationChanged);
        }
        #endregion   

        #region Parent/Child stuffs (not needed here)
        /// <summary>
        /// Always false, since this node has no children to expand.
        /// </summary>
        public bool IsCollapsed { get { return false; } }
        #endregion

        #region certificate info
        public string Name { get { return Current.GetNameInfo(X509NameType.SimpleName, false); } }
        /// <summary>
        /// Passing true reads the issuer's simple name instead of the subject's, which Name reads.
        /// </summary>
        public string Issuer { get { return Current.GetNameInfo(X509NameType.SimpleName, true); } }
        public string FriendlyName { get { return Current.FriendlyName; } }
        public string StartDate { get { return Current.NotBefore.ToShortDateString(); } }
        /// <summary>
        /// Both date checks compare against DateTime.Now at the moment of reading, so the results
        /// can change while the view stays open.
        /// </summary>
        public bool IsNotValidYet { get { return DateTime.Now < Current.NotBefore; } }
        public string ExpireDate { get { return Current.NotAfter.ToShortDateString(); } }
        public bool IsExpired { get { return DateTime.Now > Current.NotAfter; } }
        /// <summary>
        /// The non-short-circuit | evaluates both checks, and because both are plain comparisons
        /// the result matches ||.
        /// </summary>
        public bool IsNotValidYetOrExpired { get { return IsNotValidYet | IsExpired; } }
        /// <summary>
        /// Only looked up when elevated, since finding the key file needs access the plain process
        /// may lack; returns null otherwise or on failure, with the error shown as status.
        /// </summary>
        public string Filename
        {
            get
            {
                try
                {
                    // When not elevated, no lookup is attempted and the property is null.
                    if (IsElevated)
                    {
                        StoreName storeName = Root.StoreName;
                        StoreLocation location = Root.Host.StoreLocation;
                        FileInfo file = CertificateWrapper.GetCertificateFileInfo(storeName, location, X509FindType.FindByThumbprint, Current.Thumbprint);
                        // Only the file's name is returned, not its folder, with a fixed prefix in
                        // front.
                        return "File name is " + file.Name;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // Because this runs inside a getter, a binding that reads Filename can change
                    // the status text as a side effect.
                    this.StatusMessage = ex.Message;
                    return null;
                }
            }
        }

        #region extension
        public string SubjectAlternativeNames
        {
            get { return GetExtension("Subject Alternative Name"); }
        }

        public string CRLDistributionPoints
        {
            get { return GetExtension("CRL Distribution Points"); }
        }

        /// <summary>
        /// The icon is chosen by HasPrivateKey alone.
        /// </summary>
        public string CertificateImage { get { return Current.HasPrivateKey ? "/Images/Certificate_key.png" : "/Images/Certificate.png"; } }

        public string TemplateName { get { return GetExtension("Certificate Template Name"); } }

        /// <summary>
        /// Matches by the localized OID friendly name, case-insensitive; returns an empty string
        /// when the certificate has no such extension, and only the first match is used.
        /// </summary>
        private string GetExtension(string extensionFriendlyName)
        {
            // OfType turns the non-generic extension collection into a typed sequence, and the
            // true argument makes the name comparison case-insensitive.
            var extension = from e in  Current.Extensions.OfType<X509Extension>()
                            where string.Compare(e.Oid.FriendlyName, extensionFriendlyName, true) == 0
                            select e;
            // When several extensions share the name, the first one in certificate order wins.
            X509Extension found = extension.FirstOrDefault();
            if (found == null)
            {
                return string.Empty;
            }
            // Multi-line formatting leaves trailing line breaks and spaces, which are trimmed for
            // display.
            return found.Format(true).Trim(new char[] { '\r', '\n', ' ' });
        }

        public ObservableCollection<CertificateExtensionPair> ExtensionPairs { get; private set; }

        private void RebuildExtensionsPairs()
        {
            // Clearing first lets the method run again without duplicating rows.
            ExtensionPairs.Clear();
            // Four fixed rows come first, then one row per extension in the certificate's own
            // order.
            ExtensionPairs.Add(new CertificateExtensionPair("Name", Name));
            ExtensionPairs.Add(new CertificateExtensionPair("Thumbprint", Current.Thumbprint));
            ExtensionPairs.Add(new CertificateExtensionPair("SerialNumber", Current.SerialNumber));
            ExtensionPairs.Add(new CertificateExtensionPair("Has Private Key", Current.HasPrivateKey.ToString()));
            foreach (X509Extension x509extension in Current.Extensions)
            {
                Oid oid = x509extension.Oid;
                // Extensions without an OID value are skipped since they have no name to show.
                if (String.IsNullOrEmpty(oid.Value))
                    continue;
                string formattedValue = x509extension.Format(true).Trim(new char[] { '\r', '\n', ' ' });
                ExtensionPairs.Add(new CertificateExtensionPair(oid.FriendlyName, formattedValue));
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Raises a change only for Filename, since the other properties do not depend on
        /// elevation.
        /// </summary>
        private void RefreshItemsIfElevationChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged("Filename");
        }

        #region command actions

        /// <summary>
        /// Any failure to find the file or start Explorer is ignored, so the command simply does
        /// nothing.
        /// </summary>
        private void OpenFolderAction()
        {
            try
            {
                // Performs the same lookup as Filename, but without checking elevation first, so
                // it can fail where the process lacks access.
                StoreName storeName = Root.StoreName;
                StoreLocation location = Root.Host.StoreLocation;
                FileInfo file = CertificateWrapper.GetCertificateFileInfo(storeName, location, X509FindType.FindByThumbprint, Current.Thumbprint);
                // "/e,/select," opens Explorer on the folder with the file highlighted.
                Process.Start("explorer.exe", "/e,/select," + file.FullName);
            }
            catch (Exception)
            {
            }
        }
 


        public string PrincipalName
        {
            get { return _PrincipalName; }
            // Raises PropertyChanged on every assignment, even when the value does not change.
            set
            {
                _PrincipalName = value;
                OnPropertyChanged("PrincipalName");
            }
        }



        /// <summary>
        /// A false result and an exception both show the same message, since a wrong principal name
        /// is the usual cause.
        /// </summary>
        private void AddPermissionsAction()
        {
            try
            {
                StoreName storeName = Root.StoreName;
                StoreLocation location = Root.Host.StoreLocation;
                FileInfo file = CertificateWrapper.GetCertificateFileInfo(storeName, location, X509FindType.FindByThumbprint, Current.Thumbprint);
                // The file found for this thumbprint and the current PrincipalName are passed on,
                // and the returned bool picks the status text.
                if (CertificateWrapper.AddFileSecurity(file, this.PrincipalName))
                {
                    this.StatusMessage = "ACLs to the certificate file were set";
                }
                else
                {
                    this.StatusMessage = "Failed. Check for principal name";
                }

            }
            catch (Exception ex)
            {
                // The full exception goes to the trace output, while the user sees only the
                // generic message.
                Trace.WriteLine(ex.ToString());
                this.StatusMessage = "Failed. Check for principal name";
            }


        }

        /// <summary>
        /// The parameter comes from the menu CommandParameter values; an unknown value copies
        /// nothing.
        /// </summary>
        private void CopyOnClipboardAction(string parameter)
        {
            // Matching is exact and case-sensitive on the CommandParameter strings set in the
            // constructor.
            switch (parameter)
            {
                case "Thumbprint":
                    {
                        string tp = this.Current.Thumbprint;
                        // Both ANSI and Unicode formats are set; each SetText call replaces the
                        // clipboard contents.
                        Clipboard.SetText(tp, TextDataFormat.Text);
                        Clipboard.SetText(tp, TextDataFormat.UnicodeText);
                    }
                    break;
                case "Identity":
                    {
                        // CertificateWrapper builds the identity text, which is copied in both
                        // formats like the thumbprint.
                        string identity = CertificateWrapper.GetWCFIdentityString(this.Current);
                        Clipboard.SetText(identity, TextDataFormat.Text);
                        Clipboard.SetText(identity, TextDataFormat.UnicodeText);
                    }
                    break;
                case "CertificateReferenceByThumbPrint":
                    {
                        StoreName storeName = Root.StoreName;
                        StoreLocation location = Root.Host.StoreLocation;
                        // The literal matches the X509FindType member name, so the copied tag
                        // names a valid find type.
                        string findType = "FindByThumbprint";
                        // Produces a WCF certificateReference element, for example
                        // storeLocation="LocalMachine" storeName="My"
                        // x509FindType="FindByThumbprint".
                        string text = string.Format(@"<certificateReference findValue=""{0}"" storeLocation=""{1}"" storeName=""{2}"" x509FindType=""{3}""/>",
                                                   this.Current.Thumbprint, location, storeName, findType);
                        // The location and store name are formatted by ToString, so they appear as
                        // enum member names such as LocalMachine.
                        Clipboard.SetText(text, TextDataFormat.Text);
                        Clipboard.SetText(text, TextDataFormat.UnicodeText);
                    }
                    break;
                case "CertificateReferenceByName":
                    {
                        StoreName storeName = Root.StoreName;
                        StoreLocation location = Root.Host.StoreLocation;
                        string findType = "FindBySubjectDistinguishedName";
                        // findValue here is the full Subject distinguished name, the value that
                        // FindBySubjectDistinguishedName searches on.
                        string text = string.Format(@"<certificateReference findValue=""{0}"" storeLocation=""{1}"" storeName=""{2}"" x509FindType=""{3}""/>",
                                                   this.Current.Subject, location, storeName, findType);
                        Clipboard.SetText(text, TextDataFormat.Text);
                        Clipboard.SetText(text, TextDataFormat.UnicodeText);
                    }
                    break;
            }
        }

        private void VerifyChainAction()
        {
            // Filled by Verify through its out parameter.
            string message;
            // Online revocation check over the whole chain, waiting up to 15 seconds, evaluated at
            // the current time.
            if (CertificateWrapper.Verify(this.Current, X509RevocationMode.Online, X509RevocationFlag.EntireChain, TimeSpan.FromSeconds(15), X509VerificationFlags.NoFlag, DateTime.Now, out message))
            {
                // On success the returned text is shown in a dialog; on failure it is discarded
                // and only the status line changes.
                MessageBox.Show(message, "Chain verification for " + this.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                this.StatusMessage = "Verification failed";
            }
        }

        private void RemoveAction()
        {
            // No is the default button, so pressing Enter does not delete.
            MessageBoxResult result = MessageBox.Show("Do you want to delete the certificate [" + this.Current.Subject + "] from this store?\r\nThe operation cannot be undone",
                                                      "Delete the certificate",
                                                      MessageBoxButton.YesNo,
                                                      MessageBoxImage.Question,
                                                      MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                StoreName storeName = this.Root.StoreName;
                StoreLocation location = this.Root.Host.StoreLocation;
                // Runs only after an explicit Yes, and uses the same store name and location as
                // the refresh that follows.
                CertificateWrapper.RemoveCertificateByThumbrint(this.Current.Thumbprint, storeName, location);
           
                // The store is reloaded before the filter is reapplied, so the list no longer
                // holds the removed certificate.
                MainWindowMediator.Instance.TriggerRefreshStore(storeName, location);
                // The status is set between the store refresh and the filter refresh.
                this.StatusMessage = "Done!";
                this.Root.RefreshFilter();
            }
          }


        private void PrincipalPickerWindowAction()
        {
            // A new window is created on each call, so no picker state is kept between uses.
            PrincipalWindow principalWindow = new PrincipalWindow();
            principalWindow.Owner = Application.Current.MainWindow;
            // The picker starts from the current principal, which is the default account until one
            // is chosen.
            principalWindow.SetInitialPrincipal(PrincipalName);
            var res = principalWindow.ShowDialog();
            // ShowDialog returns null or false on cancel; only an explicit OK changes the
            // principal.
            if (res.HasValue && res.Value)
            {
                // Only the chosen principal's Name is kept; setting it through the property
                // notifies the bound view.
                PrincipalName = principalWindow.SelectedPrincipal.Name;
            }

        }
        #endregion



    }
}
