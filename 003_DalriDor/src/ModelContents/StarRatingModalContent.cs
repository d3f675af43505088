/*
 * Adds a settable current rating number to the choose-dialog content it extends.
 */
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;

namespace DalriDor.ModelContents
{
    public class StarRatingModalContent : ChooseModalContent
    {
        public int CurrentRating
        {
            get;
            set;
        }
    }
}
