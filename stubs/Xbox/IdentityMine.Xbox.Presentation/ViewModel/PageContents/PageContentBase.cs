// Stand-in for the app framework's page base: a page view model on the navigation stack.
namespace IdentityMine.Xbox.Presentation.ViewModel.PageContents
{
    /// <summary>
    /// MainViewModelBase calls OnNavigateTo when the page becomes the current page, OnNavigateFrom
    /// when it stops being current, and OnDialogClosed when the last dialog over it closes.
    /// </summary>
    public class PageContentBase : ViewModelBase, IViewContent
    {
        private string _title;
        private string _longTitle;
        private string _subTitle;
        private int _rows;

        public string Title
        {
            get { return _title; }
            set { _title = value; NotifyPropertyChanged("Title"); }
        }

        public string LongTitle
        {
            get { return _longTitle; }
            set { _longTitle = value; NotifyPropertyChanged("LongTitle"); }
        }

        public string SubTitle
        {
            get { return _subTitle; }
            set { _subTitle = value; NotifyPropertyChanged("SubTitle"); }
        }

        /// <summary>
        /// Tile rows the page's grid shows.
        /// </summary>
        public int Rows
        {
            get { return _rows; }
            set { _rows = value; NotifyPropertyChanged("Rows"); }
        }

        public string Context { get; set; }

        public bool BackButtonExits { get; set; }

        public virtual void OnNavigateTo()
        {
        }

        public virtual void OnNavigateFrom()
        {
        }

        public virtual void OnDialogClosed()
        {
        }
    }
}
