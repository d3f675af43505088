// Stand-in for the app framework's toaster: the short message currently shown over the app.
namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// Text holds the toast on show (PropertyChanged "Text"); Cancel takes it down.
    /// </summary>
    public class ToasterInfo : ViewModelBase
    {
        private string _text;

        public string Text
        {
            get { return _text; }
            private set { _text = value; NotifyPropertyChanged("Text"); }
        }

        public void Toast(string text)
        {
            Text = text;
        }

        public void Cancel()
        {
            Text = null;
        }
    }
}
