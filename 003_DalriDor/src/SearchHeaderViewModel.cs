/*
 * Search result header that shows its title with a result count, tracks selection, and fades out
 * while the voice bar is actively listening. The constructor subscribes to the shared VuiBar's
 * listening event, and the handler sets Opacity to 0 while listening and back to 1 afterwards.
 */
namespace DalriDor
{
    using System;

    using IdentityMine.Xbox.Presentation.ViewModel;

    using DalriDor.Pages;

    using Microsoft.Xbox.Controls;

    public class SearchHeaderViewModel : ActionContent
    {
        private int count;
        private bool _isSelected;

        private double _opacity = 1d;
        public double Opacity
        {
            get { return _opacity; }
            set
            {
                _opacity = value;
                NotifyPropertyChanged("Opacity");
            }
        }
        private void Current_ActiveListeningChanged(object sender, VuiActiveListeningChangedEventArgs e)
        {
            if (e.IsActiveListening)
            {
                Opacity = 0;
            }
            else
            {
                Opacity = 1;
            }
        }

        public SearchHeaderViewModel()
        {
            VuiBar.Current.ActiveListeningChanged += new EventHandler<VuiActiveListeningChangedEventArgs>(Current_ActiveListeningChanged);
        }

        public SearchHeaderType SearchHeaderType { get; set; }
        public int Count
        {
            get { return count; }
            set
            {
                count = value;
                NotifyPropertyChanged("Count");
            }
        }

        public string HeaderTitle
        {
            // Formats the title followed by the count in parentheses: Title "Artists" with Count 4
            // gives "Artists (4)".
            get { return string.Format("{0} ({1})", this.Title, Count); }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Raises a change only when the value differs, unlike Opacity and Count, which
                // raise on every set.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }
    }
}
