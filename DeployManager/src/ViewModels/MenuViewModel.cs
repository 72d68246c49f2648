/*
 * Defines the view models behind menu entries. The base class raises PropertyChanged.
 * MenuViewModel holds a fixed command and display texts and is always enabled.
 * ElevatedMenuViewModel enables itself only while the process is elevated or an elevated process
 * is running, and re-checks whenever Elevation.ElevationChanged fires. SeparatorViewModel carries
 * no command and exists so SeparatorStyleSelector can give it the "separatorStyle" resource.
 */
using System.ComponentModel;
using System.Windows.Input;
using Cyvoto.CertManager;
using System;
using System.Windows.Controls;

namespace DeployManager.ViewModels
{
    public class MenuViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// GetType returns the runtime class, so each subclass reports its own full name here.
		/// </summary>
		public string TypeName
		{
			get { return GetType().FullName; }
		}
	}

    public class MenuViewModel
        : MenuViewModelBase
    {
		private ICommand _Command;
		/// <summary>
		/// These settable properties raise no change notification, so set them before the entry is
		/// bound.
		/// </summary>
		public object CommandParameter { get; set; }
		public string Name { get; set; }
		public string ToolTipText { get; set; }

		public string ImageSource { get; set; }

		public MenuViewModel(
			ICommand Command)
		{
			_Command = Command;
			CommandParameter = null;
			Name = string.Empty;
			ToolTipText = null;
		}

		/// <summary>
		/// Gets the command executed by this menu entry.
		/// </summary>
		public ICommand Command
		{
			get { return _Command; }
		}

		public virtual bool IsEnabled
		{
			get { return true; }
		}
	}

    public class ElevatedMenuViewModel
        : MenuViewModel
    {
		private bool _isEnabled = false;

		public ElevatedMenuViewModel(
			ICommand Command)
			: base(Command)
		{
			SetIsEnabled(Elevation.IsElevated || Elevation.IsElevatedProcessRunning);

			EventHandler elevationChanged = (s, e) => 
			{
				// Both flags are read again on every change rather than taken from the event
				// arguments.
				SetIsEnabled(Elevation.IsElevated || Elevation.IsElevatedProcessRunning);
			};

			Elevation.ElevationChanged += elevationChanged;
		}

		private void SetIsEnabled(bool value)
		{
			_isEnabled = value;
			// Raising the notification makes bound menu items re-read the overridden IsEnabled.
			OnPropertyChanged("IsEnabled");
		}

		public override bool IsEnabled
		{
			get
			{
				return _isEnabled;
			}
		}
	}

	public class SeparatorViewModel 
        : MenuViewModel
	{
		public SeparatorViewModel()
			: base(null)
		{
		}
	}

	public class SeparatorStyleSelector
        : StyleSelector
	{
		public override System.Windows.Style SelectStyle(object item, System.Windows.DependencyObject container)
		{
			if (item is SeparatorViewModel)
				return (System.Windows.Style)((System.Windows.FrameworkElement)container).FindResource("separatorStyle");

			// Returning null leaves non-separator items with their default style.
			return null;
		}
	}

}
