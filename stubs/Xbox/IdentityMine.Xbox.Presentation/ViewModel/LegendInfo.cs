// Stand-in for the app framework's button legend: the texts shown beside the A, B, X and Y buttons.
namespace IdentityMine.Xbox.Presentation.ViewModel
{
    public class LegendInfo : ViewModelBase
    {
        private string _aButtonText;
        private string _bButtonText;
        private string _xButtonText;
        private string _yButtonText;
        private bool _isOnlyShowingB;

        public string AButtonText
        {
            get { return _aButtonText; }
            set { _aButtonText = value; NotifyPropertyChanged("AButtonText"); }
        }

        public string BButtonText
        {
            get { return _bButtonText; }
            set { _bButtonText = value; NotifyPropertyChanged("BButtonText"); }
        }

        public string XButtonText
        {
            get { return _xButtonText; }
            set { _xButtonText = value; NotifyPropertyChanged("XButtonText"); }
        }

        public string YButtonText
        {
            get { return _yButtonText; }
            set { _yButtonText = value; NotifyPropertyChanged("YButtonText"); }
        }

        /// <summary>
        /// True when only the B button is offered.
        /// </summary>
        public bool IsOnlyShowingB
        {
            get { return _isOnlyShowingB; }
            set { _isOnlyShowingB = value; NotifyPropertyChanged("IsOnlyShowingB"); }
        }
    }
}
