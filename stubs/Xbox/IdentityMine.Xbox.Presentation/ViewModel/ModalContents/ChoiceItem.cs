// Stand-in for the app framework's ChoiceItem: one entry of a choose dialog.
using System;
using System.Windows.Input;

namespace IdentityMine.Xbox.Presentation.ViewModel.ModalContents
{
    public class ChoiceItem : ViewModelBase
    {
        private string _text;
        private ICommand _choiceCommand;

        public string Text
        {
            get { return _text; }
            set { _text = value; NotifyPropertyChanged("Text"); }
        }

        public string VuiText { get; set; }

        public object Tag { get; set; }

        /// <summary>
        /// Run with this item when it is chosen.
        /// </summary>
        public Action<ChoiceItem> ChoiceAction { get; set; }

        /// <summary>
        /// What the view's button runs: OnChoice.
        /// </summary>
        public ICommand ChoiceCommand
        {
            get { return _choiceCommand ?? (_choiceCommand = new RelayCommand(OnChoice)); }
        }

        protected virtual void OnChoice()
        {
            if (ChoiceAction != null)
            {
                ChoiceAction(this);
            }
        }
    }
}
