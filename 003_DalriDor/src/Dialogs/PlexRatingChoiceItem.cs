/*
 * Carries a numeric rating for a choice list and exposes five star visibilities for binding, each
 * visible once the rating reaches that star's number.
 */
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using System.Windows;

namespace DalriDor.Dialogs
{
    public class PlexRatingChoiceItem : ChoiceItem
    {
        private double rating;
        public double Rating
        {
            get
            {
                return rating;
            }
            set
            {
                rating = value;
                RaisePropertyChanged("Rating");
            }
        }

        public Visibility FirstStarVisibility
        {
            get
            {
                return StarVisibility(1);
            }
        }

        public Visibility SecondStarVisibility
        {
            get
            {
                return StarVisibility(2);
            }
        }

        public Visibility ThirdStarVisibility
        {
            get
            {
                return StarVisibility(3);
            }
        }

        public Visibility FourthStarVisibility
        {
            get
            {
                return StarVisibility(4);
            }
        }

        public Visibility FifthStarVisibility
        {
            get
            {
                return StarVisibility(5);
            }
        }

        /// <summary>
        /// Stars are compared against the rating without rounding: a rating of 3.5 shows stars one
        /// to three and collapses stars four and five, and a rating of 0 collapses all five.
        /// </summary>
        private Visibility StarVisibility(double rating)
        {
            if (Rating >= rating)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }
    }
}
