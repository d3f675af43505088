// Stand-in for the app framework's account-status base: follows the signed-in gamers and keeps the app owner's profile store.
using System;
using IdentityMine.Xbox.Presentation.Helpers;
using IdentityMine.Xbox.Presentation.Storage;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// Created by the app in OnInitialize. On every GamersChanged (the first one at start, right
    /// after OnHome) it drops the store of an owner who left, then calls UpdateUserAccountState
    /// and then OnGamersChanged. Store stays null until OpenOwnerStore opens the owner's store.
    /// </summary>
    public abstract class AccountStatusBase<T> : ViewModelBase where T : ProfileDataBase, ISerializeBinary, new()
    {
        private string _storeOwner;

        protected AccountStatusBase()
        {
            MainViewModelBase.Instance.SignedInGamers.GamersChanged += SignedInGamers_GamersChanged;
        }

        /// <summary>
        /// The store's file name; the owner's gamertag is added to it.
        /// </summary>
        public abstract string UserStoreName { get; }

        public abstract string UserStoreDisplayName { get; }

        /// <summary>
        /// The app owner's profile store; null until OpenOwnerStore, and while nobody is signed in.
        /// </summary>
        public AppStore<T> Store { get; private set; }

        /// <summary>
        /// Opens the app owner's store (kept if already open); with no owner, Store stays null.
        /// </summary>
        public void OpenOwnerStore()
        {
            GamerInfo owner = MainViewModelBase.Instance.SignedInGamers.AppOwner;
            if (owner == null)
            {
                Store = null;
                _storeOwner = null;
                return;
            }

            if (Store == null || _storeOwner != owner.Gamertag)
            {
                _storeOwner = owner.Gamertag;
                Store = new AppStore<T>(UserStoreDisplayName, UserStoreName + "-" + owner.Gamertag);
            }
        }

        protected virtual void UpdateUserAccountState()
        {
        }

        protected virtual void OnGamersChanged()
        {
        }

        private void SignedInGamers_GamersChanged(object sender, EventArgs e)
        {
            GamerInfo owner = MainViewModelBase.Instance.SignedInGamers.AppOwner;
            if (Store != null && (owner == null || owner.Gamertag != _storeOwner))
            {
                Store = null;
                _storeOwner = null;
            }

            UpdateUserAccountState();
            OnGamersChanged();
        }
    }
}
