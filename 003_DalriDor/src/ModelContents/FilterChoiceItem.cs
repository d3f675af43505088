/*
 * A choice item that, when chosen, passes itself to ChoiceAction if one is set.
 */
namespace DalriDor.ModelContents
{
    using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;

    public class FilterChoiceItem : ChoiceItem
    {
        protected override void OnChoice()
        {
            if (ChoiceAction != null)
            {
                ChoiceAction(this);
            }
        }
    }
}
