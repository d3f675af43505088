// Stand-in for the app framework's sign-in dialog base: a dialog whose State names the view's visual state.
namespace IdentityMine.Xbox.Presentation.ViewModel.ModalContents
{
    public class SignInModalContent : ModalContentBase
    {
        private string _state;

        /// <summary>
        /// The visual state the view shows; setting it calls UpdateVisualState.
        /// </summary>
        public string State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    NotifyPropertyChanged("State");
                    UpdateVisualState();
                }
            }
        }

        protected virtual void UpdateVisualState()
        {
        }
    }
}
