using System.ComponentModel;

namespace DeployManager.ViewModels
{
    /// <summary>
    /// What a party offers the mediator: its status message and the notice that it changed.
    /// </summary>
    public interface IMediatorParty : INotifyPropertyChanged
    {
        string StatusMessage { get; }
    }
}
