/*
 * Dialog content that collects a playlist name and checks it when the Done action runs. Done is
 * bound to OnTextEntered. On a rejected name, OnTextEntered sets PlayListErrorText, turns
 * ShowError on and raises the text's change itself. On an accepted name, it closes all dialogs and
 * passes the name to PlayQueueHelper.CreatePlaylist. A name is accepted only if it is non-blank
 * and made entirely of ASCII letters, digits and spaces.
 */
using System;
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess.Helpers;
using PlexResources;
using IdentityMine.Xbox.Presentation.ViewModel;
using System.Text.RegularExpressions;
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;

namespace DalriDor.Dialogs
{
    public class TextEntryDialogContent : ModalContentBase
    {
       
        /// <summary>
        /// Filled in by the bound view; it raises no change notification, and it is read only when
        /// Done runs.
        /// </summary>
        public string PlaylistName { get; set; }

        public string PlayListNameText
        {
            get 
            {
                return AppStrings.PlaylistNameText;
            }
        }

        /// <summary>
        /// This property has no notifying setter, so each error branch in OnTextEntered raises
        /// "PlayListErrorText" itself after assigning it.
        /// </summary>
        public string PlayListErrorText { get; set; }

        private bool showError;
        public bool ShowError
        {
            get { return showError; }
            set { showError = value; RaisePropertyChanged("ShowError"); }
        }

        public ActionContent Done { get; private set; }
        public TextEntryDialogContent()
        {
            Done = new ActionContent()
            {
                Title = AppStrings.DoneText,
                VuiText = AppStrings.DoneText,
                Action = OnTextEntered
            };

            this.Title = AppStrings.AddToPlayListText;
            this.ShowError = false;
        }

        private void OnTextEntered()
        {
            // Null or "" gets the empty-name message. A blank name such as "   " passes this
            // check, fails the Trim check below, and gets the general error text.
            if (string.IsNullOrEmpty(PlaylistName)) 
            {
                this.PlayListErrorText = AppStrings.PlaylistEmptyErrorText;
                this.ShowError = true;
                RaisePropertyChanged("PlayListErrorText");
            }

            else if (string.IsNullOrEmpty(PlaylistName.Trim())) 
            {
                this.PlayListErrorText = AppStrings.PlaylistErrorText;
                this.ShowError = true;
                RaisePropertyChanged("PlayListErrorText");
            }

            else
            {
                // Removing every run of characters outside [0-9a-zA-Z ] and comparing the result
                // with the input shows whether any such character was present. For example, "Rock
                // & Roll" becomes "Rock  Roll", which differs, so it is rejected.
                var playlistNameTemp = Regex.Replace(PlaylistName, @"[^0-9a-zA-Z ]+", "");

                if (string.Equals(playlistNameTemp,PlaylistName))
                {
                    // Both strings are equal here, so the name passed on is exactly what the user
                    // typed.
                    MainViewModel.Instance.CloseAnyDialogs();
                    Helpers.PlayQueueHelper.CreatePlaylist(playlistNameTemp);
                }
                else 
                {
                    this.PlayListErrorText = AppStrings.PlaylistErrorText;
                    this.ShowError = true;
                    RaisePropertyChanged("PlayListErrorText");                
                }
            }


        }
    }
}
