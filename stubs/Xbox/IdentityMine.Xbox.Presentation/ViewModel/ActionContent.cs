// Stand-in for the app framework's ActionContent: a titled button/tile view model that runs an action.
using System;
using System.Windows.Input;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// A button or tile: its texts and image, and the action run by ActionCommand.
    /// </summary>
    public class ActionContent : ViewModelBase
    {
        private string _title;
        private string _subTitle;
        private string _vuiText;
        private Uri _imageUri;
        private bool _isEnabled = true;
        private ICommand _actionCommand;

        /// <summary>
        /// The action run by OnAction, also read by subclasses.
        /// </summary>
        protected Action _action;

        public string Title
        {
            get { return _title; }
            set { _title = value; NotifyPropertyChanged("Title"); }
        }

        public string ShortTitle { get; set; }

        public string SubTitle
        {
            get { return _subTitle; }
            set { _subTitle = value; NotifyPropertyChanged("SubTitle"); }
        }

        public string VuiText
        {
            get { return _vuiText; }
            set { _vuiText = value; NotifyPropertyChanged("VuiText"); }
        }

        public Uri ImageUri
        {
            get { return _imageUri; }
            set { _imageUri = value; NotifyPropertyChanged("ImageUri"); }
        }

        public object Tag { get; set; }

        public Action Action
        {
            get { return _action; }
            set { _action = value; }
        }

        public Action<ActionContent> ActionWithContent { get; set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; NotifyPropertyChanged("IsEnabled"); }
        }

        /// <summary>
        /// What the view's button runs: OnAction, only while enabled.
        /// </summary>
        public ICommand ActionCommand
        {
            get
            {
                return _actionCommand ?? (_actionCommand = new RelayCommand(() =>
                {
                    if (IsEnabled)
                    {
                        OnAction();
                    }
                }));
            }
        }

        protected virtual void OnAction()
        {
            if (ActionWithContent != null)
            {
                ActionWithContent(this);
            }
            else if (_action != null)
            {
                _action();
            }
        }
    }
}
