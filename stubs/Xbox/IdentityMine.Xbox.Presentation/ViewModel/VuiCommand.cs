// Stand-in for the app framework's voice commands: a spoken phrase bound to a command, its kind and persistence.
using System.Windows.Input;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// Where a registered voice command is offered. Global and GlobalCommand name one kind.
    /// </summary>
    public enum VuiCommandKind
    {
        Default,
        Base,
        Set,
        Custom,
        NowPlaying,
        Global,
        GlobalCommand = Global,
        ShowContextMenu,
        ShowInWelcomeScreen,
        Y
    }

    public enum VuiPersistence
    {
        Normal,
        None,
        Temporary,
        PersistOnScreenChange
    }

    public class VuiCommand : ViewModelBase
    {
        private string _displayText;
        private bool _isEnabled = true;

        public string DisplayText
        {
            get { return _displayText; }
            set { _displayText = value; NotifyPropertyChanged("DisplayText"); }
        }

        /// <summary>
        /// The value the recognizer reports for this command's phrases.
        /// </summary>
        public string SemanticValue { get; set; }

        public VuiPersistence Persistence { get; set; }

        public ICommand TargetCommand { get; set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; NotifyPropertyChanged("IsEnabled"); }
        }
    }
}
