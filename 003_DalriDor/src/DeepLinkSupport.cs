/*
 * Handles deep-link requests by finding a server and a media item and opening a video player for
 * it, or by showing a failure dialog. OnHandleRequest checks the shared static flags and the first
 * key. NavigateDL waits for the account's server list if it is empty, and DeeplinkingNavigate
 * looks up the server and fetches the item asynchronously. Every failure path ends in the
 * parameterless NotifyFailedDeepLink, which holds its dialog back until the account is signed in.
 * The static flags HasTried, HasFailed and IsRuntimeDeepLink are shared by all instances and
 * static callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using IdentityMine.Xbox.ServiceAccess;
using DalriDor.Pages;
using PlexResources;
using BraviNor;

namespace DalriDor
{

    public class DeepLinkSupport : DeepLinkSupportBase
    {
        /// <summary>
        /// Request values kept for Account_OnAvailableServersReady, which runs after NavigateDL has
        /// returned.
        /// </summary>
        private List<KeyValuePair<string, string>> _values;

        /// <summary>
        /// Set true by each failure dialog; nothing in this class clears it.
        /// </summary>
        public static bool HasFailed
        { get; private set; }

        /// <summary>
        /// Lets only the first launch-time request through; cleared by ResetDeeplinking and by
        /// every runtime request.
        /// </summary>
        public static bool HasTried
        { get; private set; }

        /// <summary>
        /// Decides whether a failure dialog first closes dialogs and resets navigation.
        /// </summary>
        public static bool IsRuntimeDeepLink
        { get; private set; }

        /// <summary>
        /// Lets the next launch-time request pass the HasTried gate in OnHandleRequest.
        /// </summary>
        public static void ResetDeeplinking()
        {
            HasTried = false;
        }

        /// <summary>
        /// Shows a dialog whose confirm action shuts the application down and whose cancel action
        /// goes home; for runtime deep links it first clears the current screen state.
        /// </summary>
        public static void NotifyFailedDeepLink(string title, string contentText)
        {
            HasFailed = true;

            if(IsRuntimeDeepLink)
            {
                // Unless the open confirmation dialog is flagged to survive home navigation, its
                // cancel action is detached before all dialogs are closed below.
                if(MainViewModel.Instance.DialogContent is ConfirmationModalContent)
                {
                    var dialogContent = MainViewModel.Instance.DialogContent as ConfirmationModalContent;

                    if(!dialogContent.KeepDialogOnHomeNavigation)
                        dialogContent.CancelAction = null;
                }

                // Runtime links arrive while the app is already in use, so open dialogs and
                // navigation are reset before the failure dialog is shown.
                MainViewModel.Instance.CloseAnyDialogs();
                MainViewModel.Instance.ResetNavigation();

                var confirmation = new ConfirmationModalContent()
                                    {
                                        Title = title,
                                        Text = contentText,
                                        ConfirmActionText = AppStrings.CloseValralioText,
                                        ConfirmActionVuiText = AppStrings.CloseValralioText,
                                        CancelActionText = AppStrings.ReturnTo,
                                        CancelActionVuiText = AppStrings.ReturnTo,
                                        ConfirmActionWithState = ( userData ) =>
                                                            {
                                                                Application.Current.Shutdown();
                                                            },
                                        CancelAction = () =>
                                                      {
                                                          MainViewModel.Instance.GoHome();
                                                      }
                                                                                    
                                    };

                MainViewModel.Instance.ShowDialog(confirmation);
            }
            else
            {
                // Launch-time failures show the same dialog without touching existing dialogs or
                // navigation.
                var confirmation = new ConfirmationModalContent()
                                    {
                                        Title = title,
                                        Text = contentText,
                                        ConfirmActionText = AppStrings.CloseValralioText,
                                        ConfirmActionVuiText = AppStrings.CloseValralioText,
                                        CancelActionText = AppStrings.ReturnTo,
                                        CancelActionVuiText = AppStrings.ReturnTo,
                                        ConfirmActionWithState = ( userData ) =>
                                                            {
                                                                Application.Current.Shutdown();
                                                            },
                                        CancelAction = () =>
                                                      {
                                                          MainViewModel.Instance.GoHome();
                                                      }

                                    };

                MainViewModel.Instance.ShowDialog(confirmation);
            }

        }
        
        /// <summary>
        /// Records the runtime flag so that the failure dialog takes the matching branch.
        /// </summary>
        protected override void OnBadArgs(bool isRuntimeDeeplink)
        {
            IsRuntimeDeepLink = isRuntimeDeeplink;
            NotifyFailedDeepLink();
        }

        /// <summary>
        /// Expects the first pair's key to be serverid in any letter case, e.g. [(ServerId, abc),
        /// (key, 123)]; any other first key, or an empty list, fails.
        /// </summary>
        protected override void OnHandleRequest(List<KeyValuePair<string, string>> values, bool isRuntimeDeeplink)
        {
            // On a repeat request, the open confirmation dialog loses its cancel action unless it
            // is kept on home navigation.
            if (DeepLinkSupport.HasTried)
            {
                if(MainViewModel.Instance.DialogContent is ConfirmationModalContent)
                {
                    var dialogContent = MainViewModel.Instance.DialogContent as ConfirmationModalContent;

                    if(!dialogContent.KeepDialogOnHomeNavigation)
                        dialogContent.CancelAction = null;
                }
            }

            // Runtime links always clear HasTried, so each one is processed; launch-time links
            // keep it, so a second one returns at the check below.
            if (isRuntimeDeeplink)
            {
                HasTried = false;
                IsRuntimeDeepLink = true;
            }
            else
            {
                IsRuntimeDeepLink = false;
            }

            if (HasTried)
            {
                return;
            }

            // Set before any navigation, so a later launch-time request is ignored even if this
            // one fails.
            HasTried = true;

            if (values.Count == 0)
            {
                NotifyFailedDeepLink();
            }
            else
            {
                if (values.Count > 0)
                {
                    var kvp = values[0];
                    string key = kvp.Key.ToLowerInvariant();

                    switch (key)
                    {
                        case "serverid":

                            NavigateDL(values);

                            break;
                        
                        default:
                            NotifyFailedDeepLink();
                            break;
                    }
                }
                else
                {
                    NotifyFailedDeepLink();
                }
            }
        }


        /// <summary>
        /// Navigates at once if the account already lists servers; otherwise it marks the app busy
        /// and waits for OnAvailableServersReady, keeping values in _values for that handler.
        /// </summary>
        private void NavigateDL(List<KeyValuePair<string, string>> values)
        {
            _values = values;

            if (MainViewModel.Instance.Account.AvailableServers.Count > 0)
            {
                DeeplinkingNavigate(values);
            }
            else
            {
                MainViewModel.Instance.SetAppBusy("GetDeeplinkData", true);
                MainViewModel.Instance.Account.OnAvailableServersReady += new EventHandler(Account_OnAvailableServersReady);
            }
        }

        /// <summary>
        /// Clears the busy flag and unsubscribes, so it runs once per wait, then navigates with the
        /// stored values; removal works because delegates for the same target and method compare
        /// equal.
        /// </summary>
        void Account_OnAvailableServersReady(object sender, EventArgs e)
        {
            MainViewModel.Instance.SetAppBusy("GetDeeplinkData", false);
            MainViewModel.Instance.Account.OnAvailableServersReady -= new EventHandler(Account_OnAvailableServersReady);

            DeeplinkingNavigate(_values);
        }

        /// <summary>
        /// Requires exactly two pairs: the server id, then the metadata key. For values abc and
        /// 123, it finds the server whose Id matches abc ignoring case and requests
        /// /library/metadata/123.
        /// </summary>
        public static void DeeplinkingNavigate(List<KeyValuePair<string, string>> values)
        {         
            if (values.Count != 2)
            {
                NotifyFailedDeepLink();
                return;
            }

            MainViewModel.Instance.CloseAnyDialogs();

            if(MainViewModel.Instance.DialogContent is ConfirmationModalContent)
            {
                var dialogContent = MainViewModel.Instance.DialogContent as ConfirmationModalContent;

                if(!dialogContent.KeepDialogOnHomeNavigation)
                    dialogContent.CancelAction = null;
            }

            try
            {
                // A null value throws on ToLower and lands in the catch below, so null and empty
                // values both end as failures.
                if(string.IsNullOrEmpty(values[0].Value.ToLower()) || string.IsNullOrEmpty(values[1].Value.ToLower()))
                {
                    NotifyFailedDeepLink();
                    return;
                }

                List<ValralioServer> devices = ValralioServerManager.Current.Servers;
                // Both sides are lowercased for the comparison, and the first matching server is
                // used.
                ValralioServer server = devices.Where(p => p.Id.ToLower() == values[0].Value.ToLower()).FirstOrDefault();

                if (server == null)
                {
                    NotifyFailedDeepLink();
                    return;
                }

                var client = PlexClient.FromServer(server);
                var key = string.Format("/library/metadata/{0}", values[1].Value);

                // The busy flag set here is cleared at the start of the callback, before success
                // or failure is decided.
                MainViewModel.Instance.SetAppBusy("GetDeeplinkData", true);

                client.GetContainerAsync(key, ( request, result ) =>
                {
                    MainViewModel.Instance.SetAppBusy("GetDeeplinkData", false);

                    // Only the first child is used, and only when the call succeeded and returned
                    // at least one child.
                    if (result.IsSuccessful && result.Container != null && result.Container.Children.Count > 0)
                    {
                        PlexItem item = result.Container.Children.First();

                        // Items that are not video items fail rather than open any other page.
                        if (item.IsVideoItem)
                        {
                            Uri backgroundImage = null;

                            // The background URI stays null when the item has no background image
                            // string.
                            if(item != null && !string.IsNullOrEmpty(item.ToImageBackground()))
                            {
                                backgroundImage = new Uri(item.ToImageBackground());
                            }

                            MainViewModel.Instance.Navigate(new PlexVideoPlayerContent(item)
                            {
                                Title = item.GetTitle(),
                                BackgroundImageUri = backgroundImage
                            });
                        }
                        else
                        {
                            NotifyFailedDeepLink();
                        }
                    }
                    else
                    {
                        NotifyFailedDeepLink();
                    }

                }, isPromptingRetry: true);
            }
            catch
            {
                // Exceptions raised by this method's own steps, such as a null value or server id,
                // end here as a failure dialog.
                NotifyFailedDeepLink();
            }
        }


        /// <summary>
        /// Shows the generic item-not-found dialog only once the account is signed in; otherwise it
        /// subscribes to StatusChanged and tries again from there.
        /// </summary>
        private static void NotifyFailedDeepLink()
        {
            if(MainViewModel.Instance.Account.Status == ValralioAccountStatusKind.SignedIn)
            {
                NotifyFailedDeepLink(AppStrings.ItemNotFound, AppStrings.DeepLinkFailedText);
            }
            else
            {
                MainViewModel.Instance.Account.StatusChanged += new EventHandler(Account_StatusChanged);
            }
        }

        /// <summary>
        /// Ignores status changes until SignedIn, then unsubscribes and calls NotifyFailedDeepLink
        /// again after one second, which takes the signed-in branch if the account is still signed
        /// in.
        /// </summary>
        static void Account_StatusChanged(object sender, EventArgs e)
        {
            if (MainViewModel.Instance.Account.Status == ValralioAccountStatusKind.SignedIn)
            {
                MainViewModel.Instance.Account.StatusChanged -= Account_StatusChanged;

                DispatcherTimerHelper.On(TimeSpan.FromSeconds(1), () =>
                {
                    NotifyFailedDeepLink();
                });
            }
        }

    }

}
