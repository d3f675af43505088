// Stand-in for the app framework's choose dialog: a titled list of ChoiceItems.
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace IdentityMine.Xbox.Presentation.ViewModel.ModalContents
{
    public class ChooseModalContent : ModalContentBase
    {
        private readonly ObservableCollection<ChoiceItem> _items = new ObservableCollection<ChoiceItem>();
        private ChoiceItem _selectedChoice;
        private string _footerText;
        private bool _showFooter;
        private bool _isBusy;
        private int _rows;

        public ObservableCollection<ChoiceItem> Items
        {
            get { return _items; }
        }

        public Orientation Orientation { get; set; }

        public ChoiceItem SelectedChoice
        {
            get { return _selectedChoice; }
            set { _selectedChoice = value; NotifyPropertyChanged("SelectedChoice"); }
        }

        public string FooterText
        {
            get { return _footerText; }
            set { _footerText = value; NotifyPropertyChanged("FooterText"); }
        }

        public bool ShowFooter
        {
            get { return _showFooter; }
            set { _showFooter = value; NotifyPropertyChanged("ShowFooter"); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set { _isBusy = value; NotifyPropertyChanged("IsBusy"); }
        }

        public int Rows
        {
            get { return _rows; }
            set { _rows = value; NotifyPropertyChanged("Rows"); }
        }
    }
}
