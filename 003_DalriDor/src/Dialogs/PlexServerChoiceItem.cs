/*
 * Wraps one server as a dialog choice whose action decides what picking it does. An available
 * server is selected at once, and the chooser dialog and any toast are closed. An unavailable
 * server gets a "too old" toast if obsolete. If it can relay, it is selected like an available one
 * after a relay is ensured; otherwise an "unavailable" toast is shown.
 */
using IdentityMine.Xbox.Presentation.ViewModel;
using PlexResources;
using DalriDor;
using DalriDor.Helpers;
using System;

namespace DalriDor.Dialogs
{
    public class PlexServerChoiceItem : ActionContent
    {
        private PlexServerViewModel _server;

        public PlexServerChoiceItem(PlexServerViewModel server)
        {
            _server = server;

            this.Action = (() =>
            {
                if (_server.IsAvailable)
                {
                    _server.SelectCommand.Execute(null);
                    MainViewModelBase.Instance.CloseDialog<PlexServerChooseModalContent>();
                    MainViewModel.Instance.Toaster.Cancel();
                }
                else
                {
                    if (_server.IsObsolete)
                    {
                        MainViewModel.Instance.Toaster.Toast(AppStrings.SelectedServerOldToast);
                    }
                    else
                    {
                        if (_server.Server.CanRelay)
                        {
                            // A new relay is made only when no relay server is set, the relay
                            // belongs to a different server, or the state is NoRelay; an existing
                            // relay to this server is reused.
                            if (RelayHelper.Instance.Server == null 
                                || _server.Id != RelayHelper.Instance.Server.Id 
                                || RelayHelper.Instance.State == RelayState.NoRelay)
                            {
                                RelayHelper.Instance.MakeRelayConnection(_server, null);
                            }

                            // Selection and closing happen whether or not a new relay was started
                            // just above.
                            _server.SelectCommand.Execute(null);
                            MainViewModelBase.Instance.CloseDialog<PlexServerChooseModalContent>();
                            MainViewModel.Instance.Toaster.Cancel();
                        }
                        else
                        {
                            MainViewModel.Instance.Toaster.Toast(AppStrings.SelectedServerUnavailableToast);
                        }
                    }
                }
            });

        }

        public PlexServerViewModel Server
        {
            get
            {
                return _server;
            }
        }

        /// <summary>
        /// Set from outside; nothing in this class reads it.
        /// </summary>
        public bool IsCurrentServer
        {
            get;
            set;
        }
    }
}
