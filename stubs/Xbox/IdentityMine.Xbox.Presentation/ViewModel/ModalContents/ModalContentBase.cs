// Stand-in for the app framework's dialog base: a dialog view model shown by MainViewModelBase.ShowDialog.
namespace IdentityMine.Xbox.Presentation.ViewModel.ModalContents
{
    /// <summary>
    /// MainViewModelBase calls OnDialogNavigatedTo once when the dialog is shown and
    /// OnDialogNavigatedFrom once when it is closed.
    /// </summary>
    public class ModalContentBase : ViewModelBase
    {
        private string _title;
        private readonly LegendInfo _legend = new LegendInfo();

        public string Title
        {
            get { return _title; }
            set { _title = value; NotifyPropertyChanged("Title"); }
        }

        /// <summary>
        /// The dialog's own button legend.
        /// </summary>
        public LegendInfo Legend
        {
            get { return _legend; }
        }

        /// <summary>
        /// True when B on this dialog asks to leave the app rather than closing the dialog.
        /// </summary>
        public bool BackButtonExits { get; set; }

        protected virtual void OnDialogNavigatedTo()
        {
        }

        protected virtual void OnDialogNavigatedFrom()
        {
        }

        /// <summary>
        /// Called when the dialog is closed without being answered (B, or closed by the app).
        /// </summary>
        protected virtual void OnDismissed()
        {
        }

        internal void NavigatedTo()
        {
            OnDialogNavigatedTo();
        }

        internal void NavigatedFrom()
        {
            OnDialogNavigatedFrom();
        }

        internal void Dismissed()
        {
            OnDismissed();
        }
    }
}
