/*
 * Backs a fatal error window with three commands. Close closes the window given to the
 * constructor, Navigate passes an address to Process.Start, and CopyErrorInfo places ErrorInfo on
 * the clipboard. Navigate and CopyErrorInfo swallow every exception, so when either fails nothing
 * is shown or traced.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using DeployManager.Commands;

namespace DeployManager.ViewModels
{
    public class FatalErrorViewModel : ViewModelBase
    {
        public ICommand Close { get; set; }
        public ICommand Navigate { get; set; }
        public ICommand CopyErrorInfo { get; set; }

        public Window Dialog { get; private set; }

        public FatalErrorViewModel(Window dialog)
        {
            Dialog = dialog;

            Close = new DelegateCommand(() => { Dialog.Close(); });
            Navigate = new DelegateCommand<string>(NavigateAction);
            CopyErrorInfo = new DelegateCommand(CopyErrorInfoAction);
        }

        /// <summary>
        /// The address string is handed to Process.Start unchanged, and any exception it throws is
        /// ignored.
        /// </summary>
        private void NavigateAction(string address)
        {
            try
            {
                Process.Start(address);
            }
            catch (Exception)
            {
            }
        }

        private void CopyErrorInfoAction()
        {
            try
            {
                Clipboard.SetData(DataFormats.Text, ErrorInfo);
                Clipboard.SetData(DataFormats.UnicodeText, ErrorInfo);
            }
            catch (Exception)
            {
            }
        }

        string _ErrorInfo;
        public string ErrorInfo
        {
            get { return _ErrorInfo; }
            set
            {
                _ErrorInfo = value;
                OnPropertyChanged("ErrorInfo");
            }
        }
    }
}
