/*
 * Choice entry for a user profile in a chooser dialog. It reads the admin, protected and id values
 * from the item. When chosen, it closes the dialog, switches user directly or asks for a PIN.
 */
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using BraviNor;
using DalriDor.Dialogs;

namespace DalriDor.Tiles
{
    using System;

    public class UserChoiceItem : ChoiceItem 
    {
        private PlexItem _valralioItem;
        private bool isSelectedUser;
        
        public Uri BackgroundImageUri { get; set; }

        public bool IsAdmin { get; set; }

        public bool IsProtected{ get; set; }

        /// <summary>
        /// Reads true only when IsFromSetting is also set, so the current-user match counts only
        /// when the chooser came from settings.
        /// </summary>
        public bool IsSelectedUser
        {
            get
            {
                return isSelectedUser && IsFromSetting;
            }
            set { isSelectedUser = value; }
        }
        public bool IsFromSetting { get; set; }

        public UserChoiceItem(PlexItem item)
        {
            _valralioItem = item;
            // Both flags are true only for the exact value "1"; a null item leaves them false.
            IsAdmin = _valralioItem != null ? _valralioItem.Get("admin") == "1" : false;
            IsProtected = _valralioItem != null ? _valralioItem.Get("protected") == "1" : false;
            IsSelectedUser = _valralioItem != null ? _valralioItem.Get("id") == MainViewModel.Instance.Account.PlexuserId : false;
        }

        protected override void OnChoice()
        {
            var id = _valralioItem.Get("id");
            var name = _valralioItem.Get("title");
            if (IsFromSetting && id == MainViewModel.Instance.Account.PlexuserId)
            {
                MainViewModelBase.Instance.CloseDialog<ChooseModalContent>();
            }
            else if (_valralioItem.Get("protected") == "0")
            {
                // Switches with an empty PIN and passes along whether the choice came from
                // settings.
                MainViewModel.Instance.Account.SwitchUser(id, string.Empty, null,IsFromSetting);
            }
            else
            {
                MainViewModelBase.Instance.ShowDialog(new PinModalContent(id, name, IsFromSetting));
            }
			LoggerHelper.Info(string.Format("On Action  {0}", !string.IsNullOrEmpty(VuiText) ? VuiText : _valralioItem != null ? _valralioItem.GetTitle() : string.Empty));
        }
    }
}
