/*
 * Drives the sign-in dialog from the shared account's status. On navigation it subscribes to the
 * account's StatusChanged event and maps each status to the busy flag, the title, the error texts
 * and a State string, and it unsubscribes when navigated away. Relay commands, built on first
 * read, forward user actions to the account: password sign-in, switching between password and code
 * entry, requesting a new activation code, and bypassing content restrictions with a parental
 * passcode. The bypass path polls every 200 milliseconds until the system guide closes, then
 * either marks the account as failing content safety or asks it to recheck authentication.
 */
using System;
using System.Windows;
using System.Windows.Input;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.Presentation.ViewModel.State;
using IdentityMine.Xbox.Presentation.ViewModel;
using BraviNor;
using Microsoft.Xna.Framework.GamerServices;
using IdentityMine.Xbox.Presentation.Helpers;

namespace DalriDor.Dialogs
{
    public class PlexSignInModelContent : SignInModalContent
    {
        private string _activationCodeErrorText;
        private string _userName;
        private string _password;
        private string _errorText;
        private bool _isBusy;
        private ICommand _signIntoPlexCommand;
        private ICommand _signInWithPasswordCommand;
        private ICommand _signInWithPinCommand;
        private ICommand _requestNewPinCommand;
        private ICommand _bypassContentRestrictionsCommand;
        private ICommand switchProfileCommand;
        /// <summary>
        /// The label properties read the localized string table on each access and raise no change
        /// notifications; several of them return the same string.
        /// </summary>
        public string SigninButtonText
        {
            get
            {
                return PlexResources.AppStrings.SignInText;
            }
        }

        public string SignInXboxLiveText
        {
            get
            {
                return PlexResources.AppStrings.SignInXboxLiveText;
            }
        }

        public string SigninButtonVuiText
        {
            get
            {
                return PlexResources.AppStrings.SignInText;
            }
        }

        public string ExitText
        {
            get
            {
                return PlexResources.AppStrings.ExitText;
            }
        }

        public string ExitVuiText
        {
            get
            {
                return PlexResources.AppStrings.ExitText;
            }
        }

        public string SigninPlexButtonText
        {
            get
            {
                return PlexResources.AppStrings.SignInText;
            }
        }

        public string SigninPlexButtonVuiText
        {
            get
            {
                return PlexResources.AppStrings.SignIntoPlexVuiText;
            }
        }

        /// <summary>
        /// Reads straight through to the shared account, so the view sees a new code only after
        /// this dialog raises a PinData change itself.
        /// </summary>
        public PinData PinData
        {
            get
            {
                return MainViewModel.Instance.Account.PinData;
            }
        }

        public string RequestaNewCodeText
        {
            get
            {
                return PlexResources.AppStrings.RequestaNewCodeText;
            }
        }

        public string SigninWithPasswordText
        {
            get
            {
                return PlexResources.AppStrings.SigninWithPasswordText;
            }
        }

        public string ActivationUrl
        {
            get
            {
                return PlexResources.AppStrings.ActivationUrl;
            }
        }

        public string SigninWithPinText
        {
            get
            {
                return PlexResources.AppStrings.SigninWithPinText;
            }
        }

        public string BypassRestrictionsButtonText
        {
            get
            {
                return PlexResources.AppStrings.ByepassContentRwstrictionsText;
            }
        }

        public string BypassRestrictionsVuiButtonText
        {
            get
            {
                return PlexResources.AppStrings.ByepassRestrictionsText;
            }
        }

        public string SwitchProfileText
        {
            get
            {
                return PlexResources.AppStrings.SwitchProfileText;
            }
        }

        public string UserNameHeader
        {
            get
            {
                return PlexResources.AppStrings.UserNameHeader;
            }
        }

        public string PasswordHeader
        {
            get
            {
                return PlexResources.AppStrings.PasswordHeader;
            }
        }

        /// <summary>
        /// Set only from the activation-code error branch of OnStatusChanged; password errors go to
        /// ErrorText.
        /// </summary>
        public string ActivationCodeErrorText
        {
            get
            {
                return _activationCodeErrorText;
            }
            set
            {
                if (_activationCodeErrorText != value)
                {
                    _activationCodeErrorText = value;
                    NotifyPropertyChanged("ActivationCodeErrorText");
                }
            }
        }

        public string Username
        {
            get
            {
                return _userName;
            }
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    NotifyPropertyChanged("Username");
                }
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    NotifyPropertyChanged("Password");
                }
            }
        }

        public string ErrorText
        {
            get
            {
                return _errorText;
            }
            set
            {
                if (_errorText != value)
                {
                    _errorText = value;
                    NotifyPropertyChanged("ErrorText");
                }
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

        public ICommand SignIntoPlexCommand
        {
            get
            {
                // Each command is built on first access and cached, so later reads return the same
                // instance.
                if (_signIntoPlexCommand == null)
                    _signIntoPlexCommand = new RelayCommand(() =>
                    {
                        var account = MainViewModel.Instance.Account;
                        // IsBusy is raised before the account call, and the completion callback
                        // clears it once the sign-in attempt finishes.
                        IsBusy = true;
                        if (account.Status != ValralioAccountStatusKind.SignedIn)
                        {
                            // Uses the username and password values bound from the view's input
                            // fields.
                            account.SignIntoValralio(_userName, _password, () =>
                            {
                                //tries to login into plex account
                                IsBusy = false;
                            });
                        }

                    });

                return _signIntoPlexCommand;
            }
        }

        public ICommand SignInWithPasswordCommand
        {
            get
            {
                if (_signInWithPasswordCommand == null)
                    _signInWithPasswordCommand = new RelayCommand(() =>
                    {
                        var account = MainViewModel.Instance.Account;
                        if (account.Status != ValralioAccountStatusKind.SignedIn)
                        {
                            // Both fields are cleared before entering password mode, so earlier
                            // input does not carry over into the new form.
                            Username = string.Empty;
                            Password = string.Empty;
                            // The status change comes back through StatusChanged to
                            // OnStatusChanged, which sets the title for password entry.
                            account.UpdateAccountState(ValralioAccountStatusKind.NotSignedIntoValralio_WithPassword);
                        }
                    });

                return _signInWithPasswordCommand;
            }
        }

        public ICommand SignInWithPinCommand
        {
            get
            {
                if (_signInWithPinCommand == null)
                    _signInWithPinCommand = new RelayCommand(() =>
                    {
                        var account = MainViewModel.Instance.Account;
                        if (account.Status != ValralioAccountStatusKind.SignedIn)
                        {
                            // The status change reaches OnStatusChanged, whose code-entry branch
                            // requests a fresh activation code.
                            account.UpdateAccountState(ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode);
                        }
                    });

                return _signInWithPinCommand;
            }
        }

        public ICommand RequestNewPinCommand
        {
            get
            {
                if (_requestNewPinCommand == null)
                    _requestNewPinCommand = new RelayCommand(() =>
                    {
                        var account = MainViewModel.Instance.Account;
                        if (account.Status != ValralioAccountStatusKind.SignedIn)
                        {
                            IsBusy = true;
                            account.RequestNewValralioActivationCode(() =>
                            {
                                IsBusy = false;
                                // PinData is read from the account, so this notification is what
                                // makes the view show the new code.
                                NotifyPropertyChanged("PinData");
                            });
                        }
                    });

                return _requestNewPinCommand;
            }
        }

        public ICommand BypassContentRestrictionsCommand
        {
            get
            {
                if (_bypassContentRestrictionsCommand == null)
                    _bypassContentRestrictionsCommand = new RelayCommand(() =>
                    {
                        // The passcode is requested for the app owner; with no owner gamer the
                        // command does nothing.
                        var defaultGamer = MainViewModel.Instance.SignedInGamers.AppOwner;
                        if (defaultGamer != null)
                        {
                            // The first callback runs when the passcode is accepted and records
                            // that on the main view model; the second runs on failure and explains
                            // which gamers are blocked.
                            defaultGamer.RequestParentalPasscode(() =>
                            {
                                MainViewModel.Instance.ParentalPasscodeEntered = true;
                            },
                            () =>
                            {
                                string gamerNames = MainViewModel.Instance.SignedInGamers.GetAllExplicitContentBlockedGamerNames();
                                // Turns a comma list into prose: "A, B, C" becomes "A, B and C",
                                // while a single name is left unchanged.
                                if (gamerNames.Contains(", "))
                                {
                                    int lastIndex = gamerNames.LastIndexOf(", ");
                                    gamerNames = gamerNames.Substring(0, lastIndex) + " and " + gamerNames.Substring(lastIndex + 2);
                                }

                                var modalContent = new ConfirmationModalContent()
                                {
                                    Title = "Privacy settings",
                                    CancelButtonVisibility = Visibility.Collapsed,
                                    ConfirmActionText = "return",
                                    Text = string.Format("The privacy and content settings for {0} will not allow access to Plex.", gamerNames)
                                };

                                MainViewModel.Instance.ShowDialog(modalContent);
                            });

                            //wait for the passcode dialog to dissapear
                            //and check the if the passcode was valid or not
                            WaitForGuideToExit();
                        }
                    });

                return _bypassContentRestrictionsCommand;
            }
        }

        public ICommand SwitchProfileCommand
        {
            get
            {
                if (switchProfileCommand == null)
                {
                    switchProfileCommand = new RelayCommand(() =>
                        {
                            GamerInfo.ShowSignIn();
                        });
                }

                return switchProfileCommand;
            }
        }

        /// <summary>
        /// Subscribing and then calling OnStatusChanged at once shows the current status without
        /// waiting for the next change event.
        /// </summary>
        protected override void OnDialogNavigatedTo()
        {
            base.OnDialogNavigatedTo();

            Title = PlexResources.AppStrings.SignInTitle;

            var account = MainViewModel.Instance.Account;
            account.StatusChanged += Account_StatusChanged;
            OnStatusChanged();
        }

        private void OnStatusChanged()
        {
            var account = MainViewModel.Instance.Account;

            // Busy is on only while the account is checking, signing in or signing out; every
            // other status clears it, including a busy flag set earlier by a command.
            IsBusy = account.Status == ValralioAccountStatusKind.CheckingValralioSignInStatus
                        || account.Status == ValralioAccountStatusKind.SigningIn
                        || account.Status == ValralioAccountStatusKind.SigningOut;

            // Example: a BadLogin error shows the bad-login text in ErrorText, and an error kind
            // with no case clears ErrorText.
            if (account.Status == ValralioAccountStatusKind.ErrorSigningIntoValralio)
            {
                switch (account.ErrorStatus)
                {
                    case SignInErrorKind.BadLogin:
                        ErrorText = PlexResources.AppStrings.ErrorBadLogin;
                        break;
                    case SignInErrorKind.ValralioPassRequired:
                        ErrorText = PlexResources.AppStrings.PlexPassRequired;
                        break;
                    case SignInErrorKind.NetworkError:
                        ErrorText = PlexResources.AppStrings.ServiceFailedText;
                        break;
                    default:
                        ErrorText = string.Empty;
                        break;
                }
            }

            // Statuses with no branch in this chain, such as SigningIn or SignedIn, keep the
            // previous title.
            if (account.Status == ValralioAccountStatusKind.ErrorSigningIntoValralioActivationCode)
            {
                switch (account.ErrorStatus)
                {
                    case SignInErrorKind.BadLogin:
                        ActivationCodeErrorText = PlexResources.AppStrings.PinExpiredText;
                        break;
                    case SignInErrorKind.NetworkError:
                        ActivationCodeErrorText = PlexResources.AppStrings.ServiceFailedText;
                        break;
                    case SignInErrorKind.ValralioPassRequired:
                        ActivationCodeErrorText = PlexResources.AppStrings.PlexPassRequired;
                        break;
                    case SignInErrorKind.Unknown:
                    default:
                        ErrorText = string.Empty;
                        break;
                }
                // Raised after a code error so the view rereads whatever code the account now
                // holds.
                NotifyPropertyChanged("PinData");
            }
            else if (account.Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode)
            {
                // Entering code mode, including at startup, requests a new activation code right
                // away.
                Title = PlexResources.AppStrings.PlexPassPreviewTitleText;
                //this will get called on startup
                RequestPlexActivationCode();
            }
            else if (account.Status == ValralioAccountStatusKind.CheckingValralioSignInStatus)
            {
                Title = PlexResources.AppStrings.PlexSigningInText;
            }
            else if (account.Status == ValralioAccountStatusKind.NoGamerSignedIn)
            {
                Title = PlexResources.AppStrings.PleaseSignInText;
            }
            else if (account.Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithPassword)
            {
                Title = PlexResources.AppStrings.PlexPassPreviewTitleText;
            }
            else if (account.Status == ValralioAccountStatusKind.FailedContentSafety)
            {
                Title = PlexResources.AppStrings.PasscodeRequiredText;
            }
            else if (account.Status == ValralioAccountStatusKind.SigningOut)
            {
                Title = PlexResources.AppStrings.PlexSigningOutText;
            }

            // State gets the enum member name for every status, for example "SigningOut".
            State = account.Status.ToString();
        }

        private void Account_StatusChanged(object sender, EventArgs e)
        {
            OnStatusChanged();
        }

        protected override void OnDialogNavigatedFrom()
        {
            base.OnDialogNavigatedFrom();

            // Unsubscribing pairs with the subscription in OnDialogNavigatedTo, so status changes
            // stop updating this dialog once it is left.
            MainViewModel.Instance.Account.StatusChanged -= Account_StatusChanged;
        }

        /// <summary>
        /// The empty override keeps the base implementation from running.
        /// </summary>
        protected override void UpdateVisualState()
        {
        }

        /// <summary>
        /// get a new activation code to be used
        /// </summary>
        private void RequestPlexActivationCode()
        {
            // No code is requested unless a gamer is signed in, because the request depends on
            // that gamer.
            if (MainViewModel.Instance.SignedInGamers == null || MainViewModel.Instance.SignedInGamers.State != SignInState.SignedIn)
                return;

            var account = MainViewModel.Instance.Account;
            // The callback refreshes PinData before clearing busy, so the new code is bound before
            // the busy indicator goes away.
            if (account.Status == ValralioAccountStatusKind.NotSignedIntoValralio_WithValralioCode)
            {
                IsBusy = true;
                Title = PlexResources.AppStrings.PlexPassPreviewTitleText;
                account.RequestPlexActivationCode(() =>
                {
                    NotifyPropertyChanged("PinData");
                    IsBusy = false;
                });
            }
        }

        private void WaitForGuideToExit()
        {
            // Rechecks every 200 milliseconds and reschedules itself for as long as the guide is
            // visible.
            DispatcherTimerHelper.On(TimeSpan.FromMilliseconds(200), () =>
            {
                if (Guide.IsVisible)
                {
                    WaitForGuideToExit();
                }
                else
                {
                    // After the guide closes, the account fails content safety only if some gamer
                    // is blocked and no passcode was accepted; otherwise it rechecks sign-in,
                    // which lets an accepted passcode continue the sign-in.
                    if (!MainViewModel.Instance.AllGamersCanAccessPlexContent &&
                        !MainViewModel.Instance.ParentalPasscodeEntered)
                    {
                        MainViewModel.Instance.Account.UpdateAccountState(ValralioAccountStatusKind.FailedContentSafety);
                    }
                    else
                    {
                        MainViewModel.Instance.Account.CheckValralioAuthenticatedStatus();
                    }
                }
            });
        }
    }
}
