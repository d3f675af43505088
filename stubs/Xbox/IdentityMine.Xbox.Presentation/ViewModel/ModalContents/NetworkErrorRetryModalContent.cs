// Stand-in for the app framework's network-error dialog: retry or cancel the requests in the retry-prompt queue.
using System.Windows.Input;
using IdentityMine.Xbox.ServiceAccess;

namespace IdentityMine.Xbox.Presentation.ViewModel.ModalContents
{
    /// <summary>
    /// Retry resends every queued request; cancel, or closing the dialog without an answer,
    /// fails them.
    /// </summary>
    public class NetworkErrorRetryModalContent : ModalContentBase
    {
        private ICommand _retryCommand;
        private ICommand _cancelCommand;

        public string ErrorText { get; set; }

        public string RetryButtonText { get; set; }

        public string CancelButtonText { get; set; }

        public ICommand RetryCommand
        {
            get
            {
                return _retryCommand ?? (_retryCommand = new RelayCommand(() =>
                {
                    MainViewModelBase.Instance.CloseDialog(this, false);
                    RetryPromptQueue.Retry();
                }));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new RelayCommand(() =>
                {
                    MainViewModelBase.Instance.CloseDialog(this, false);
                    RetryPromptQueue.Cancel();
                }));
            }
        }

        protected override void OnDismissed()
        {
            RetryPromptQueue.Cancel();
        }
    }
}
