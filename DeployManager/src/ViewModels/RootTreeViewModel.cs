/*
 * Represents one certificate store under the host's store location as a tree node holding a list
 * of certificate view models. LoadData disposes the previous certificates and reloads the list
 * from CertificateWrapper. It reruns whenever MainWindowMediator raises RefreshStore for this
 * store name and location. SortAction reorders the list in place by column, and ApplyFilter sets a
 * filter on the list's default collection view, remembering its arguments so RefreshFilter can
 * reapply them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Data;
using Cyvoto.CertManager;
using DeployManager.Commands;
using DeployManager.Helpers;

namespace DeployManager.ViewModels
{
	public class RootTreeViewModel : BaseTreeViewModel
	{
		#region Backing Fields

		private SingleCertificateViewModel _SelectedCertificate;
		#endregion
		
		#region Properties

		public StoreName StoreName { get; private set; }
		public ObservableCollection<SingleCertificateViewModel> Certificates { get; private set; }
		#endregion

		#region Commands
		public System.Windows.Input.ICommand ListDoubleClick { get; private set; }
		public System.Windows.Input.ICommand Sort { get; private set; }
		#endregion

		public RootTreeViewModel(CertificatesViewModel host, StoreName storeName)
			: base(host, null)
		{
			Certificates = new ObservableCollection<SingleCertificateViewModel>();
			StoreName = storeName;

			ListDoubleClick = new DelegateCommand(ListDoubleClickAction);
			Sort = new DelegateCommand<string>(SortAction);

			// Through this subscription, the singleton mediator holds a reference to this node.
			MainWindowMediator.Instance.RefreshStore += RefreshStore;
		}

		private void RefreshStore(object sender, MainWindowMediator.RefreshStoreEventArgs args)
		{
			// Only a refresh for this exact location and store reloads; refreshes for other stores
			// are ignored.
			if (args.Location == Host.StoreLocation && args.Name == StoreName)
			{
				LoadData();
			}
		}

		public void LoadData()
		{
			// The old certificate objects are disposed before their view models are dropped.
			CertificateWrapper.DisposeCertificates(Certificates.Select(c => c.Current));
			Certificates.Clear();

			var certs = CertificateWrapper.GetAllCertificatesByStore(StoreName, Host.StoreLocation);
			foreach (var cert in certs)
			{
				Certificates.Add(new SingleCertificateViewModel(this, cert));
			}
		}

		#region Overridden Properties
		public override string Name
		{
			get { return StoreName.ToString(); }
		}
		public override string ToolTipText
		{
			get { return null; }
		}
		public override bool IsValid
		{
			get { return true; }
		}
		#endregion

		#region Properties

		public SingleCertificateViewModel SelectedCertificate
		{
			get { return _SelectedCertificate; }
			set
			{
				_SelectedCertificate = value;
				OnPropertyChanged("SelectedCertificate");
			}
		}

		#endregion

		#region overridden Operations

		protected override void RemoveChild(object childToRemove)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region Command Actions


		private void ListDoubleClickAction()
		{
			if (SelectedCertificate == null) return;
			CertificateWrapper.ShowUI(SelectedCertificate.Current);
		}

		private string _CurrentSortColumnName = string.Empty;
		private void SortAction(string ColumnName)
		{
			/* if sorting column are the same toggle the sort direction */
			var descending = false;
			// Sorting the same column again gives descending order and clears the remembered
			// column, so a third click sorts ascending again. For example, clicking Name three
			// times gives ascending, descending, ascending.
			if (_CurrentSortColumnName == ColumnName)
			{
				_CurrentSortColumnName = string.Empty;
				descending = true;
			}
			else
				_CurrentSortColumnName = ColumnName;

			Func<SingleCertificateViewModel, object> sorter;
			switch (ColumnName)
			{
				case "Name":
					sorter = c => c.Name;
					break;
				case "Issuer":
					sorter = c => c.Issuer;
					break;
				case "StartDate":
					sorter = c => c.Current.NotBefore;
					break;
				case "ExpireDate":
					sorter = c => c.Current.NotAfter;
					break;
				case "FriendlyName":
					sorter = c => c.FriendlyName;
					break;
				case "TemplateName":
					sorter = c => c.TemplateName;
					break;
				// Any unknown column name sorts by Name.
				default:
					sorter = c => c.Name;
					break;
			}

			SingleCertificateViewModel[] newSortedList;
			if (descending)
			{
				newSortedList = Certificates.OrderByDescending(sorter).ToArray();
			}
			else
			{
				newSortedList = Certificates.OrderBy(sorter).ToArray();
			}
			// Clearing and re-adding keeps the same collection instance, so bindings and the
			// default view stay attached.
			Certificates.Clear();
			Certificates.AddRange(newSortedList);
		}
		#endregion

		public void ApplyFilter(string text, bool isReverseFilter)
		{
			_lastFilter = text;
			_lastIsReverseFilter = isReverseFilter;

			IsItemFound = false;

			// The filter acts on the default view, not on Certificates itself, and it stays set
			// until ApplyFilter replaces it.
			var view = CollectionViewSource.GetDefaultView(Certificates);
			if (string.IsNullOrEmpty(text))
			{
				view.Filter = null;
				// -1 marks that no filter is active, as distinct from a filter that matches zero
				// items.
				_filteredItems = -1;
				return;
			}

			view.Filter = f =>
			{
				var scv = f as SingleCertificateViewModel;
				var isMatchingName = scv.Name.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1;
				var isMatchingThumbprint = scv.Current.Thumbprint.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1;

				// A reverse filter keeps certificates matching neither name nor thumbprint; a
				// normal filter keeps those matching either. Both comparisons ignore case.
				if (isReverseFilter)
				{
					return !isMatchingName && !isMatchingThumbprint;
				}

				if (!isMatchingName) return isMatchingThumbprint;
				return true;
			};

			// The view's Count reflects the filter just set, and that count decides IsItemFound.
			_filteredItems = ((CollectionView) view).Count;
			IsItemFound = _filteredItems > 0;
		}

		private int _filteredItems;
		private string _lastFilter;
		private bool _lastIsReverseFilter;

		/// <summary>
		/// Reapplies the last text and mode. Before ApplyFilter has ever run, the text is null,
		/// which clears the filter.
		/// </summary>
		public void RefreshFilter()
		{
			ApplyFilter(_lastFilter, _lastIsReverseFilter);
		}
	}
}
