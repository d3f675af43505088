// Stand-in for the app framework's GamerInfo: one signed-in XNA gamer, with a plain token, share check and passcode prompt.
using System;
using System.Windows;
using Microsoft.Xbox.Security.XAuth;
using Microsoft.Xna.Framework.GamerServices;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// Wraps a signed-in gamer. Callbacks are queued on the UI dispatcher, never run inside the call.
    /// </summary>
    public class GamerInfo
    {
        private readonly SignedInGamer _gamer;

        public GamerInfo(SignedInGamer gamer)
        {
            _gamer = gamer;
        }

        public Gamer Gamer
        {
            get { return _gamer; }
        }

        public string Gamertag
        {
            get { return _gamer.Gamertag; }
        }

        /// <summary>
        /// A Live profile's locale: en-US, the stand-in console's language; none for a local profile.
        /// </summary>
        public string LiveLocale
        {
            get { return IsXBL ? "en-US" : null; }
        }

        /// <summary>
        /// The stand-in profiles carry no age; they count as adults.
        /// </summary>
        public AgeGroup AgeGroup
        {
            get { return AgeGroup.Adult; }
        }

        public bool IsXBL
        {
            get { return _gamer.IsSignedInToLive; }
        }

        /// <summary>
        /// Hands back an XAuth token for this gamer and the relying party url: "gamer:" and the
        /// gamertag, so a service can tell consoles' gamers apart.
        /// </summary>
        public void GetToken(string url, object state, Action<object, XAuthToken> callback)
        {
            XAuthToken token = IsXBL ? new XAuthToken("gamer:" + Gamertag) : null;
            Deployment.Current.Dispatcher.BeginInvoke(() => callback(state, token));
        }

        /// <summary>
        /// Plain stand-in: the gamer's privacy settings do not share music and video activity.
        /// </summary>
        public void CheckMusicVideoShare(object state, Action<object, bool, Exception> callback)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => callback(state, false, null));
        }

        /// <summary>
        /// Plain stand-in: there is no passcode prompt, so the passcode is never accepted.
        /// </summary>
        public void RequestParentalPasscode(Action accepted, Action refused)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (refused != null)
                {
                    refused();
                }
            });
        }

        /// <summary>
        /// Plain stand-in for the console's profile sign-in prompt: nothing to show.
        /// </summary>
        public static void ShowSignIn()
        {
        }
    }
}
