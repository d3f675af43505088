/*
 * Collects a numeric PIN from on-screen digit buttons and submits it to switch the account's user.
 * Each digit button appends to a private PIN string and reports the new length through KeyPress,
 * and backspace reports the index being removed through BackAction, so the view can mirror the
 * digits without reading the PIN. TextChanged, called from outside, sends the collected PIN to
 * Account.SwitchUser. The reply arrives in OnSwitchPin, which on failure shows a toast, clears the
 * PIN and reports a length of zero.
 */
using System;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using BraviNor;
using PlexResources;
using System.Windows.Controls;


namespace DalriDor.Dialogs
{
    public class PinModalContent : ModalContentBase
    {
        public bool ShowPinFailedMessage { get; set; }
        public PasswordBox FocusedBox { get; set; }

        private string _userId;
        private string _pin;
        private bool _isBusy = false;
        private bool _isFromSettings = false;

        /// <summary>
        /// Receives the PIN length after each digit, and 0 after a rejected PIN, so a view can fill
        /// or clear its boxes.
        /// </summary>
        public Action<int> KeyPress;
        /// <summary>
        /// Receives the index of the character about to be removed, before _pin is shortened.
        /// </summary>
        public Action<int> BackAction;

        #region ButtonActions

        public ActionContent ButtonOneAction { get; set; }
        public ActionContent ButtonTwoAction { get; set; }
        public ActionContent ButtonThreeAction { get; set; }
        public ActionContent ButtonFourAction { get; set; }
        public ActionContent ButtonFiveAction { get; set; }
        public ActionContent ButtonSixAction { get; set; }
        public ActionContent ButtonSevenAction { get; set; }
        public ActionContent ButtonEightAction { get; set; }
        public ActionContent ButtonNineAction { get; set; }
        public ActionContent ButtonZeroAction { get; set; }
        public ActionContent SignOutButtonAction { get; set; }
        public ActionContent ButtonBackAction { get; set; }
        
        #endregion

        public bool IsBusy {
            get {return _isBusy;}
            set {
                if (_isBusy != value) {
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        public PinModalContent(string userId, string userTitle="", bool isFromSettings = false)
        {
            ButtonOneAction = new ActionContent { VuiText = AppStrings.OneText, Action = () => OnButtonAction(1) };
            ButtonTwoAction = new ActionContent { VuiText = AppStrings.TwoText, Action = () => OnButtonAction(2) };
            ButtonThreeAction = new ActionContent { VuiText = AppStrings.ThreeText, Action = () => OnButtonAction(3) };
            ButtonFourAction = new ActionContent { VuiText = AppStrings.FourText, Action = () => OnButtonAction(4) };
            ButtonFiveAction = new ActionContent { VuiText = AppStrings.FiveText, Action = () => OnButtonAction(5) };
            ButtonSixAction = new ActionContent { VuiText = AppStrings.SixText, Action = () => OnButtonAction(6) };
            ButtonSevenAction = new ActionContent { VuiText = AppStrings.SevenText, Action = () => OnButtonAction(7) };
            ButtonEightAction = new ActionContent { VuiText = AppStrings.EightText, Action = () => OnButtonAction(8) };
            ButtonNineAction = new ActionContent { VuiText = AppStrings.NineText, Action = () => OnButtonAction(9) };
            ButtonZeroAction = new ActionContent { VuiText = AppStrings.ZeroText, Action = () => OnButtonAction(0) };
            ButtonBackAction = new ActionContent { Title = AppStrings.BackspaceText, VuiText =  AppStrings.BackspaceText, Action = OnBack };
            SignOutButtonAction = new ActionContent { Title = AppStrings.SignOutText, VuiText = AppStrings.SignOutText, Action = SignOut };
            _userId = userId;
            // The user title is put directly in front of the prompt text, so an empty title leaves
            // only the prompt.
            Title = userTitle + AppStrings.EnterPinText;
            _isFromSettings = isFromSettings;
        }

        public void TextChanged()
        {
            // IsBusy turns true before the request is sent, which blocks backspace while the
            // switch is pending.
            IsBusy = true;
            MainViewModel.Instance.Account.SwitchUser(_userId, _pin, OnSwitchPin, _isFromSettings);
        }

        private void OnSwitchPin(bool success)
        {
            // On success IsBusy stays true, so backspace stays blocked after the PIN is accepted.
            IsBusy = success;
            if (success)
            {
                this.ShowPinFailedMessage = !success;
            }
            else
            {
                MainViewModel.Instance.Toaster.Toast(AppStrings.WrongPinText);
                _pin = string.Empty;
                // Reporting length 0 lets the view clear every digit it shows, matching the
                // emptied _pin.
                KeyPress(0);
            }
        }

        private void OnBack()
        {
            // Backspace is ignored while busy or when no digit has been entered.
            if (BackAction != null && !IsBusy && !string.IsNullOrEmpty(_pin))
            {
                // For example, with _pin "123" this reports index 2, and _pin then becomes "12".
                BackAction(_pin.Length - 1);
                _pin = _pin.Remove(_pin.Length - 1);
            }
        }

        private void SignOut()
        {
            // Sign-out runs in this order: the media account is marked as signing out, open
            // dialogs including this one are closed, and then the account is signed out.
            MainViewModel.Instance.SigningOutPlex();
            MainViewModelBase.Instance.CloseAnyDialogs();
            MainViewModel.Instance.Account.SignOutValralio();
        }

        #region TextButtons

        void OnButtonAction(int x)
        {
            // For example, pressing 4 when _pin is "12" makes it "124" and reports length 3.
            _pin += x.ToString();
            if (KeyPress != null)
            {
                KeyPress(_pin.Length);
            }
        }

        #endregion
    }
}
