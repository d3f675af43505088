// Stand-in for the app framework's signed-in gamer list: the XNA signed-in gamers, the app owner and the sign-in state.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// Read from Gamer.SignedInGamers by Refresh, which the start and the shell call when the
    /// profiles change; each Refresh raises GamersChanged.
    /// </summary>
    public class SignedInGamersInfo : ViewModelBase
    {
        private List<GamerInfo> _gamers = new List<GamerInfo>();

        public event EventHandler GamersChanged;

        /// <summary>
        /// The first signed-in gamer, who started the app; null when nobody is signed in.
        /// </summary>
        public GamerInfo AppOwner
        {
            get { return _gamers.FirstOrDefault(); }
        }

        public SignInState State
        {
            get
            {
                if (_gamers.Count == 0)
                {
                    return SignInState.NotSignedIn;
                }

                return _gamers.Any(g => g.IsXBL) ? SignInState.SignedIn : SignInState.SignedInLocal;
            }
        }

        /// <summary>
        /// The gamer in controller slot 0..3, or null for an empty slot.
        /// </summary>
        public GamerInfo this[int index]
        {
            get { return index >= 0 && index < _gamers.Count ? _gamers[index] : null; }
        }

        /// <summary>
        /// The gamertags, ", "-separated, of the gamers whose settings block explicit content.
        /// </summary>
        public string GetAllExplicitContentBlockedGamerNames()
        {
            return string.Join(", ", _gamers.Where(g => g.AgeGroup == AgeGroup.Child).Select(g => g.Gamertag));
        }

        public void Refresh()
        {
            _gamers = Gamer.SignedInGamers.Take(4).Select(g => new GamerInfo(g)).ToList();
            NotifyPropertyChanged("AppOwner");
            NotifyPropertyChanged("State");

            EventHandler handler = GamersChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
