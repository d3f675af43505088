// Stand-in for the app framework's long list page base: view options with sort and view choosers, busy and search text.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;

namespace IdentityMine.Xbox.Presentation.ViewModel.PageContents
{
    /// <summary>
    /// On the first OnNavigateTo: OnInitialize, then OnInitializeCompleted. InitializeSortChoices
    /// and InitializeViewChoices (called by the page when it has its options) build the sort and
    /// view choosers from OnAddSortChoices and OnAddViewChoices and select their first choice.
    /// Picking a sort or view choice sets SelectedSort/ViewChoice, which reports SortChange or
    /// ViewChange to OnViewChanged. Search text turns NeedsSearch on; OnNeedsSearchChanged then
    /// reports NeedsSearch.
    /// </summary>
    public class LongListContentBase : PageContentBase
    {
        /// <summary>
        /// Positions of the view and the sort entry in ViewOptions.
        /// </summary>
        protected int _viewIndex = 0;
        protected int _sortIndex = 1;

        private readonly ObservableCollection<LongListViewItem> _viewOptions = new ObservableCollection<LongListViewItem>();
        private ChooseModalContent _sortChoices;
        private ChooseModalContent _viewChoices;
        private ChoiceItem _selectedSortChoice;
        private ChoiceItem _selectedViewChoice;
        private bool _isInitialized;
        private bool _isBusy;
        private bool _needsSearch;
        private bool _isShowingSearchText;
        private string _searchText;

        public LongListContentBase()
        {
            SortChoiceTitle = "SORT";
            ViewChoiceTitle = "VIEW";
        }

        public ObservableCollection<LongListViewItem> ViewOptions
        {
            get { return _viewOptions; }
        }

        public ChooseModalContent SortChoices
        {
            get { return _sortChoices; }
        }

        public ChooseModalContent ViewChoices
        {
            get { return _viewChoices; }
        }

        /// <summary>
        /// The title of the sort entry in ViewOptions.
        /// </summary>
        public string SortChoiceTitle { get; set; }

        /// <summary>
        /// The title of the view entry in ViewOptions.
        /// </summary>
        public string ViewChoiceTitle { get; set; }

        public ChoiceItem SelectedSortChoice
        {
            get { return _selectedSortChoice; }
            set
            {
                if (_selectedSortChoice != value)
                {
                    _selectedSortChoice = value;
                    SetSubTitle(_sortChoices, value);
                    NotifyPropertyChanged("SelectedSortChoice");
                    ReportSearchChanged(ViewChangedReason.SortChange);
                }
            }
        }

        public ChoiceItem SelectedViewChoice
        {
            get { return _selectedViewChoice; }
            set
            {
                if (_selectedViewChoice != value)
                {
                    _selectedViewChoice = value;
                    SetSubTitle(_viewChoices, value);
                    NotifyPropertyChanged("SelectedViewChoice");
                    ReportSearchChanged(ViewChangedReason.ViewChange);
                }
            }
        }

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

        /// <summary>
        /// The text typed on the page (e.g. a jump-to letter); non-empty text needs a search.
        /// </summary>
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                _searchText = value;
                NotifyPropertyChanged("SearchText");
                NeedsSearch = !string.IsNullOrEmpty(value);
            }
        }

        public bool NeedsSearch
        {
            get { return _needsSearch; }
            private set
            {
                if (_needsSearch != value)
                {
                    bool old = _needsSearch;
                    _needsSearch = value;
                    NotifyPropertyChanged("NeedsSearch");
                    OnNeedsSearchChanged(old, value);
                }
            }
        }

        public bool IsShowingSearchText
        {
            get { return _isShowingSearchText; }
            set { _isShowingSearchText = value; NotifyPropertyChanged("IsShowingSearchText"); }
        }

        public override void OnNavigateTo()
        {
            base.OnNavigateTo();
            if (!_isInitialized)
            {
                _isInitialized = true;
                OnInitialize();
                OnInitializeCompleted();
            }
        }

        /// <summary>
        /// The view tells which items are on screen.
        /// </summary>
        public virtual void OnItemsInViewChanged(System.Collections.IList items)
        {
        }

        protected void InitializeSortChoices()
        {
            var choices = new List<ChoiceItem>();
            string title;
            OnAddSortChoices(choices, out title);
            _sortChoices = FillChooser(_sortChoices, choices, title ?? SortChoiceTitle, SortChoiceTitle, OnSortOptionPicked, _sortIndex);
            if (choices.Count > 0)
            {
                SelectedSortChoice = choices[0];
            }
        }

        protected void InitializeViewChoices()
        {
            var choices = new List<ChoiceItem>();
            string title;
            OnAddViewChoices(choices, out title);
            _viewChoices = FillChooser(_viewChoices, choices, title ?? ViewChoiceTitle, ViewChoiceTitle, OnViewOptionPicked, _viewIndex);
            if (choices.Count > 0)
            {
                SelectedViewChoice = choices[0];
            }
        }

        protected void ReportSearchChanged(ViewChangedReason reason)
        {
            OnViewChanged(reason);
        }

        /// <summary>
        /// Opens the chooser a view option carries in its Tag.
        /// </summary>
        protected void OnOptionSelected(LongListViewItem item)
        {
            ChooseModalContent chooser = item.Tag as ChooseModalContent;
            if (chooser != null)
            {
                MainViewModelBase.Instance.ShowDialog(chooser);
            }
        }

        protected void OnSortOptionPicked(ChoiceItem choice)
        {
            MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();
            SelectedSortChoice = choice;
        }

        protected void OnViewOptionPicked(ChoiceItem choice)
        {
            MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();
            SelectedViewChoice = choice;
        }

        protected virtual void OnAddSortChoices(List<ChoiceItem> sortChoices, out string sortTitle)
        {
            sortTitle = null;
        }

        protected virtual void OnAddViewChoices(List<ChoiceItem> viewChoices, out string viewTitle)
        {
            viewTitle = null;
        }

        protected virtual void OnViewChanged(ViewChangedReason reason)
        {
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnInitializeCompleted()
        {
        }

        protected virtual void OnIsBusyChanged(bool oldIsBusy, bool newIsBusy)
        {
        }

        protected virtual void OnNeedsSearchChanged(bool oldNeedsSearch, bool newNeedsSearch)
        {
            if (newNeedsSearch)
            {
                ReportSearchChanged(ViewChangedReason.NeedsSearch);
            }
        }

        /// <summary>
        /// Refills the chooser with the choices (picker as their default action) and keeps its
        /// entry in ViewOptions: added at the index the first time, removed when there are none.
        /// </summary>
        private ChooseModalContent FillChooser(ChooseModalContent chooser, List<ChoiceItem> choices, string vuiText, string title, System.Action<ChoiceItem> picker, int index)
        {
            LongListViewItem entry = null;
            foreach (LongListViewItem option in _viewOptions)
            {
                if (chooser != null && option.Tag == chooser)
                {
                    entry = option;
                }
            }

            if (choices.Count == 0)
            {
                if (entry != null)
                {
                    _viewOptions.Remove(entry);
                }

                return chooser;
            }

            chooser = chooser ?? new ChooseModalContent();
            chooser.Title = title;
            chooser.Items.Clear();
            foreach (ChoiceItem choice in choices)
            {
                if (choice.ChoiceAction == null)
                {
                    choice.ChoiceAction = picker;
                }

                chooser.Items.Add(choice);
            }

            if (entry == null)
            {
                entry = new LongListViewItem(OnOptionSelected) { Title = title, Tag = chooser, VuiText = vuiText };
                _viewOptions.Insert(System.Math.Min(System.Math.Max(index, 0), _viewOptions.Count), entry);
            }

            return chooser;
        }

        private void SetSubTitle(ChooseModalContent chooser, ChoiceItem choice)
        {
            if (chooser != null)
            {
                chooser.SelectedChoice = choice;
            }

            foreach (LongListViewItem option in _viewOptions)
            {
                if (chooser != null && option.Tag == chooser)
                {
                    option.SubTitle = choice != null ? choice.Text : null;
                }
            }
        }
    }
}
