namespace DeployManager.ViewModels
{
    /// <summary>
    /// A tab of the main window, with the text shown on it.
    /// </summary>
    public abstract class TabViewModelBase : ViewModelBase
    {
        string _Header;
        public string Header
        {
            get { return _Header; }
            set
            {
                _Header = value;
                OnPropertyChanged("Header");
            }
        }
    }
}
