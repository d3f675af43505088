/*
 * Backs a settings dialog with two modes chosen at construction. General settings offer sign-out,
 * theme-music and logging toggle actions, while the about page offers only a back action and shows
 * only the B button in the legend. On navigation it fills the user name and email from the
 * account, or, when the account has no username, shows busy and fetches them with an Xbox Live
 * token and a login status request. Each toggle flips a shared flag, retitles its action from the
 * new value and shows a toast, and the theme-music flag is then saved through the account store.
 */
using IdentityMine.Xbox.Presentation.Storage;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using System;

namespace DalriDor.Dialogs
{
    public class SettingsGeneralModelContent : ChooseModalContent
    {
        private string userName;
        private string plexUserEmail;
        private bool _isBusy;

        /// <summary>
        /// In about mode ToggleAction and EnableLoggingAction are never assigned and stay null.
        /// </summary>
        public SettingsGeneralModelContent(bool isAboutSettings)
        {
            IsAboutSettings = isAboutSettings;
            if (!isAboutSettings)
            {
                BackAction = new IdentityMine.Xbox.Presentation.ViewModel.ActionContent()
                {
                    Title = PlexResources.AppStrings.SignOutText,
                    Action = OnSignOut,
                };

                // The toggle titles start from the current flag values, so the dialog opens
                // showing the present state.
                ToggleAction = new IdentityMine.Xbox.Presentation.ViewModel.ActionContent()
                {
                    Title = MainViewModel.Instance.Account.Store.Data.IsThemeMusicEnabled ? PlexResources.AppStrings.ThemeMusicEnabledText : PlexResources.AppStrings.ThemeMusicDisabledText,
                    Action = OnToggleThemeMusic,
                };

                EnableLoggingAction = new IdentityMine.Xbox.Presentation.ViewModel.ActionContent()
                {
                    Title = MainViewModel.Instance.IsLoggingEnabled ? PlexResources.AppStrings.LoggingText : PlexResources.AppStrings.LoggingDisabledText,
                    Action = OnEnableLogging,
                };
            }
            else
            {
                BackAction = new IdentityMine.Xbox.Presentation.ViewModel.ActionContent()
                {
                    Title = PlexResources.AppStrings.Back,
                    Action = OnGoBack,
                };

                // The about page's legend changes are undone in OnDialogNavigatedFrom.
                Legend.BButtonText = PlexResources.AppStrings.Back;
                Legend.IsOnlyShowingB = true;
            }
        }

        public bool IsAboutSettings { get; set; }

        public IdentityMine.Xbox.Presentation.ViewModel.ActionContent BackAction
        {
            get;
            private set;
        }

        public IdentityMine.Xbox.Presentation.ViewModel.ActionContent ToggleAction
        {
            get;
            private set;
        }

        public IdentityMine.Xbox.Presentation.ViewModel.ActionContent EnableLoggingAction
        {
            get;
            private set;
        }

        public string Title
        {
            get
            {
                // The heading follows the mode passed to the constructor.
                return IsAboutSettings ? PlexResources.AppStrings.AboutText : PlexResources.AppStrings.SettingsGeneralText;
            }
        }

        public string DeviceName
        {
            get
            {
                return string.Empty;
            }
        }

        public string AccountText
        {
            get
            {
                return PlexResources.AppStrings.AccountText;
            }
        }

        public string UserNameText
        {
            get
            {
                return PlexResources.AppStrings.UserNameText;
            }
        }

        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                userName = value;
                RaisePropertyChanged("UserName");
            }
        }

        public string EmailText
        {
            get
            {
                return PlexResources.AppStrings.EmailText;
            }
        }

        public string ValralioUserEmail
        {
            get
            {
                return plexUserEmail;
            }
            set
            {
                plexUserEmail = value;
                RaisePropertyChanged("ValralioUserEmail");
            }
        }

        public string SignOutText
        {
            get
            {
                return PlexResources.AppStrings.SignOutText;
            }
        }

        public string LegalText
        {
            get
            {
                return PlexResources.AppStrings.LegalText;
            }
        }

        public string CopyrightText
        {
            get
            {
                return PlexResources.AppStrings.CopyrightText;
            }
        }

        public string SupportText
        {
            get
            {
                return PlexResources.AppStrings.SupportText;
            }
        }

        public string ContactUsText
        {
            get
            {
                return PlexResources.AppStrings.ContactUsText;
            }
        }

        public string ContactDescriptionText
        {
            get
            {
                return PlexResources.AppStrings.ContactDescriptionText;
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        protected override void OnDialogNavigatedTo()
        {
            // The account's cached name is used when present; only an empty or null username
            // triggers the network lookup.
            if (string.IsNullOrEmpty(MainViewModel.Instance.Account.ValralioUsername))
            {
                IsBusy = true;

                var gamer = MainViewModel.Instance.SignedInGamers.AppOwner;
                // The token is requested for the sign-on endpoint, and with a null token the
                // fields stay unset and only the busy flag is cleared.
                gamer.GetToken("https://plex.tv/xblsso", null, (object state, Microsoft.Xbox.Security.XAuth.XAuthToken token) =>
                {
                    if (token != null)
                    {
                        //request the full login information
                        BraviNor.ServiceRequests.CheckLoginStatus(token, (request, result) =>
                        {
                            // Busy is cleared whether or not the login status request succeeds; on
                            // failure the name and email stay empty.
                            if (result.IsSuccessful)
                            {
                                UserName = result.Item.Username;
                                ValralioUserEmail = result.Item.Email;
                            }
                            IsBusy = false;
                        });
                    }
                    else
                    {
                        IsBusy = false;
                    }

                });
            }
            else
            {
                UserName = MainViewModel.Instance.Account.ValralioUsername;
                ValralioUserEmail = MainViewModel.Instance.Account.ValralioUserEmail;
            }
            // The base runs after the lookup has started, so name and email may arrive after the
            // dialog is shown.
            base.OnDialogNavigatedTo();
        }

        protected override void OnDialogNavigatedFrom()
        {
            // Resets the shared legend to the A Select and B Back defaults, so the about page's
            // B-only legend does not carry over to later dialogs.
            Legend.IsOnlyShowingB = false;

            Legend.BButtonText = PlexResources.AppStrings.Back;
            Legend.AButtonText = PlexResources.AppStrings.Select;

            base.OnDialogNavigatedFrom();
        }

        private void OnSignOut()
        {
            MainViewModel.Instance.SigningOutPlex();
            // The dialogs are closed before SignOutValralio so the sign-out status changes are not
            // shown over the settings dialogs.
            MainViewModel.Instance.CloseDialog<SettingsGeneralModelContent>();
            MainViewModel.Instance.CloseDialog<PlexServerChooseModalContent>();
            MainViewModel.Instance.Account.SignOutValralio();
        }

        private void OnGoBack()
        {
            MainViewModel.Instance.GoBack();
        }

        private void OnEnableLogging()
        {
            // The title is chosen from the new value, so the toast reports the state logging is
            // now in.
            MainViewModel.Instance.IsLoggingEnabled = !MainViewModel.Instance.IsLoggingEnabled;
            EnableLoggingAction.Title = MainViewModel.Instance.IsLoggingEnabled ? PlexResources.AppStrings.LoggingText : PlexResources.AppStrings.LoggingDisabledText;
            MainViewModel.Instance.Toaster.Toast(EnableLoggingAction.Title);
        }

        private void OnToggleThemeMusic()
        {
            // The flag is flipped in memory first; it is saved in WhenLoaded.
            MainViewModel.Instance.Account.Store.Data.IsThemeMusicEnabled = !MainViewModel.Instance.Account.Store.Data.IsThemeMusicEnabled;
            // The title and toast describe the flag's new value.
            ToggleAction.Title = MainViewModel.Instance.Account.Store.Data.IsThemeMusicEnabled ? PlexResources.AppStrings.ThemeMusicEnabledText : PlexResources.AppStrings.ThemeMusicDisabledText;
            MainViewModel.Instance.Toaster.Toast(ToggleAction.Title);

            //the WhenLoaded will dispatch the event when it is actually loaded
            if (MainViewModel.Instance.Account.Store != null)
            {
                // Save runs only once the store has loaded and still has data; if the store is
                // null, the change remains in memory only.
                MainViewModel.Instance.Account.Store.WhenLoaded(() =>
                {
                    if(MainViewModel.Instance.Account.Store != null && MainViewModel.Instance.Account.Store.Data != null)
                    {
                        MainViewModel.Instance.Account.Store.Save();
                    }
                });
            }
        }
    }
}
