// Stand-in for the app framework's search page base: search text, busy flag, selection and the page's state.
using System.Collections;

namespace IdentityMine.Xbox.Presentation.ViewModel.PageContents
{
    /// <summary>
    /// The visual state of a search page.
    /// </summary>
    public enum SearchPageState
    {
        loading,
        noQuery,
        noResultsFound,
        searchResults
    }

    /// <summary>
    /// On the first OnNavigateTo: OnInitialize. Each change of SearchText calls OnSearch and then
    /// OnViewChanged with NeedsSearch; text the page itself sets meanwhile starts no second search.
    /// </summary>
    public class SearchPageContentBase : PageContentBase
    {
        private bool _isInitialized;
        private bool _isSearching;
        private bool _isBusy;
        private string _searchText;
        private object _selectedItem;
        private SearchPageState _state;

        public SearchPageContentBase()
        {
            IsSearchEnabled = true;
        }

        public bool IsSearchEnabled { get; protected set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    bool old = _isBusy;
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                    OnIsBusyChanged(old, value);
                }
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (_searchText == value)
                {
                    return;
                }

                _searchText = value;
                NotifyPropertyChanged("SearchText");
                if (!_isSearching)
                {
                    _isSearching = true;
                    try
                    {
                        OnSearch(value, ViewChangedReason.NeedsSearch);
                        OnViewChanged(ViewChangedReason.NeedsSearch);
                    }
                    finally
                    {
                        _isSearching = false;
                    }
                }
            }
        }

        public object SelectedItem
        {
            get { return _selectedItem; }
            set { _selectedItem = value; NotifyPropertyChanged("SelectedItem"); }
        }

        public SearchPageState State
        {
            get { return _state; }
            set { _state = value; NotifyPropertyChanged("State"); }
        }

        /// <summary>
        /// The keyboard button's text while the keyboard is shown, and while it is hidden.
        /// </summary>
        protected virtual string HideKeyboardText
        {
            get { return null; }
        }

        protected virtual string ShowKeyboardText
        {
            get { return null; }
        }

        public override void OnNavigateTo()
        {
            base.OnNavigateTo();
            if (!_isInitialized)
            {
                _isInitialized = true;
                OnInitialize();
            }
        }

        /// <summary>
        /// The view tells which items are on screen.
        /// </summary>
        public virtual void OnItemsInViewChanged(IList items)
        {
        }

        protected virtual void OnSearch(string text, ViewChangedReason reason)
        {
        }

        protected virtual void OnViewChanged(ViewChangedReason reason)
        {
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnIsBusyChanged(bool oldIsBusy, bool newIsBusy)
        {
        }
    }
}
