/*
 * Feeds the About dialog the program version, read once at construction, and a Close command that
 * closes the window it was given.
 */
using System.Windows;
using System.Windows.Input;
using DeployManager.Commands;

namespace DeployManager.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public AboutViewModel(Window dialog)
        {
            Version = App.GetVersion();
            Close = new DelegateCommand(() => { dialog.Close(); });
        }

        public string Version { get; private set; }
        public ICommand Close { get; private set; }
    }
}
