// Stand-in for the app framework's LongListViewItem: one entry of a long list page's view options (sort, filter, jump).
using System;
using System.Windows.Input;

namespace IdentityMine.Xbox.Presentation.ViewModel.PageContents
{
    public class LongListViewItem : ViewModelBase
    {
        private readonly Action<LongListViewItem> _action;
        private string _subTitle;
        private ICommand _command;

        public LongListViewItem(Action<LongListViewItem> action)
        {
            _action = action;
        }

        public string Title { get; set; }

        public object Tag { get; set; }

        public string VuiText { get; set; }

        /// <summary>
        /// The current choice of the option, shown under its title.
        /// </summary>
        public string SubTitle
        {
            get { return _subTitle; }
            set { _subTitle = value; NotifyPropertyChanged("SubTitle"); }
        }

        /// <summary>
        /// What the view's button runs: the action given with this item.
        /// </summary>
        public ICommand Command
        {
            get { return _command ?? (_command = new RelayCommand(() => _action(this))); }
        }
    }
}
