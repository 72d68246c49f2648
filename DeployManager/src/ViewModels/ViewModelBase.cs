/*
 * Common base for the view models: raises property change notifications, exposes elevation state
 * and a command to force elevation, and holds a status message that clears itself. Each instance
 * subscribes to Elevation's change event to re-raise IsElevated, and owns a dispatcher timer that
 * empties StatusMessage 3.5 seconds after a non-empty value is set. Construction needs
 * Application.Current, since the timer is bound to its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections;
using System.Windows.Input;
using System.Windows;
using DeployManager.Helpers;
using System.Windows.Threading;
using DeployManager.Commands;
using System.Windows.Media.Imaging;
using Cyvoto.CertManager;
using System.Security.Cryptography.X509Certificates;

namespace DeployManager.ViewModels
{
    public abstract class ViewModelBase : IMediatorParty, INotifyPropertyChanged
    {
        #region small classes

        /// <summary>
        /// One static instance shared by every view model, so the small shield bitmap is created
        /// once.
        /// </summary>
        static Shield _SmallShield = new Shield(Shield.IconSize.Small);
        #endregion

        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion // INotifyPropertyChanged Members

        private DispatcherTimer _eraseStatusMessageTimer;
        public ICommand ForceElevation { get; private set; }

        #region constructors
        public ViewModelBase()
        {
            _Menus = new ObservableCollection<MenuViewModelBase>();
            Elevation.ElevationChanged += new EventHandler(Elevation_ElevationChanged);
            // This DispatcherTimer overload starts the timer at once, so the first tick 3.5
            // seconds after construction clears StatusMessage even if it was never set.
            _eraseStatusMessageTimer = new DispatcherTimer(TimeSpan.FromSeconds(3.5), DispatcherPriority.Background, EraseCallback, Application.Current.Dispatcher);
            this.ForceElevation = new DelegateCommand(() => Elevation.EnsureElevatedProcess());
            MainWindowMediator.Instance.RegisterStatusMessageSource(this);
       }
        #endregion

        void Elevation_ElevationChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged("IsElevated");
        }

        #region public properties
        public BitmapSource SmallShieldBitmap { get { return _SmallShield.BitmapSource; } }
        /// <summary>
        /// True when this process is elevated or an elevated helper process is running;
        /// Elevation_ElevationChanged re-raises it.
        /// </summary>
        public bool IsElevated { get { return Elevation.IsElevated || Elevation.IsElevatedProcessRunning; } }


        IList<MenuViewModelBase> _Menus;
        public IList<MenuViewModelBase> Menus { get { return _Menus; } }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        string _StatusMessage;
        public string StatusMessage
        {
            get { return _StatusMessage; }
            // Each assignment raises a notification and then starts the erase timer, or stops it
            // when the value is null or empty so nothing is cleared later.
            set
            {
                _StatusMessage = value;
                this.OnPropertyChanged("StatusMessage");
                StartEraseTimer();
            }
        }


        #endregion

        private void StartEraseTimer()
        {
            if (String.IsNullOrEmpty(StatusMessage))
            {
                _eraseStatusMessageTimer.Stop();
            }
            else
            {
                _eraseStatusMessageTimer.Start();
            }
        }

        /// <summary>
        /// Stopping makes each message one-shot: set "Saved" and 3.5 seconds later it becomes
        /// empty, with the timer idle until the next non-empty message.
        /// </summary>
        private void EraseCallback(object sender, EventArgs e)
        {
            _eraseStatusMessageTimer.Stop();
            _StatusMessage = String.Empty;
            this.OnPropertyChanged("StatusMessage");
        }

    }
}
