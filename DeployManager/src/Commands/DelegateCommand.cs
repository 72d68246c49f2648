using System;
using System.Windows.Input;

namespace DeployManager.Commands
{
    /// <summary>
    /// A command that runs an action and can always execute; buttons bind IsEnabled to their own
    /// view model property where they need to be disabled.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        readonly Action _action;

        public DelegateCommand(Action action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action();
        }
    }

    /// <summary>
    /// The same, passing the command parameter to the action.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        readonly Action<T> _action;

        public DelegateCommand(Action<T> action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action((T)parameter);
        }
    }
}
