// Stand-in for the app framework's confirmation dialog: a text with a confirm and a cancel button.
using System;
using System.Windows;
using System.Windows.Input;

namespace IdentityMine.Xbox.Presentation.ViewModel.ModalContents
{
    /// <summary>
    /// Either button closes the dialog and then runs its action. Closed without an answer (B, or
    /// by the app), the dialog runs CancelAction.
    /// </summary>
    public class ConfirmationModalContent : ModalContentBase
    {
        private string _text;
        private ICommand _confirmCommand;
        private ICommand _cancelCommand;

        public ConfirmationModalContent()
        {
            CancelButtonVisibility = Visibility.Visible;
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; NotifyPropertyChanged("Text"); }
        }

        public string ConfirmActionText { get; set; }

        public string ConfirmActionVuiText { get; set; }

        public string CancelActionText { get; set; }

        public string CancelActionVuiText { get; set; }

        public Action ConfirmAction { get; set; }

        /// <summary>
        /// Run with UserState on confirm.
        /// </summary>
        public Action<object> ConfirmActionWithState { get; set; }

        public Action CancelAction { get; set; }

        public object UserState { get; set; }

        public Visibility CancelButtonVisibility { get; set; }

        public bool IsCancelButtonLeftmost { get; set; }

        /// <summary>
        /// True when the dialog stays open through CloseAnyDialogs (home navigation).
        /// </summary>
        public bool KeepDialogOnHomeNavigation { get; set; }

        public ICommand ConfirmCommand
        {
            get
            {
                return _confirmCommand ?? (_confirmCommand = new RelayCommand(() =>
                {
                    MainViewModelBase.Instance.CloseDialog(this, false);
                    if (ConfirmAction != null)
                    {
                        ConfirmAction();
                    }

                    if (ConfirmActionWithState != null)
                    {
                        ConfirmActionWithState(UserState);
                    }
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
                    RunCancelAction();
                }));
            }
        }

        protected override void OnDismissed()
        {
            RunCancelAction();
        }

        private void RunCancelAction()
        {
            if (CancelAction != null)
            {
                CancelAction();
            }
        }
    }
}
