/*
 * One shared instance relays two kinds of messages. Parties passed to RegisterStatusMessageSource
 * copy their StatusMessage into the mediator whenever they announce a change, and the mediator
 * then raises its own PropertyChanged for the status bar binding. TriggerRefreshStore broadcasts a
 * store name and location to every RefreshStore subscriber, and each subscriber decides whether
 * the store concerns it.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace DeployManager.ViewModels
{
    /// <summary>
    /// Joins the view models to the main window: the status bar shows the latest status message
    /// of any registered party, and a store refresh reaches every tree showing that store.
    /// </summary>
    public class MainWindowMediator : BaseMediator, INotifyPropertyChanged
    {
        public class RefreshStoreEventArgs : EventArgs
        {
            public StoreName Name { get; set; }
            public StoreLocation Location { get; set; }
        }

        static readonly MainWindowMediator _Instance = new MainWindowMediator();
        public static MainWindowMediator Instance { get { return _Instance; } }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<RefreshStoreEventArgs> RefreshStore;

        string _StatusMessage;
        public string StatusMessage
        {
            get { return _StatusMessage; }
            // PropertyChanged is raised on every set, even when the new text equals the old one.
            set
            {
                _StatusMessage = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("StatusMessage"));
                }
            }
        }

        public void RegisterStatusMessageSource(IMediatorParty party)
        {
            // The lambda is not kept anywhere, so it cannot be unsubscribed; registering the same
            // party twice makes each of its messages be copied twice.
            party.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "StatusMessage")
                {
                    StatusMessage = party.StatusMessage;
                }
            };
        }

        public void TriggerRefreshStore(StoreName name, StoreLocation location)
        {
            // With no subscribers the refresh request is dropped without any effect.
            if (RefreshStore != null)
            {
                RefreshStore(this, new RefreshStoreEventArgs { Name = name, Location = location });
            }
        }
    }
}
