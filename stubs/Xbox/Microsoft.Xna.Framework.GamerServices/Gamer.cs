// Stand-in for the XNA gamer services' gamers: one gamer, signed in to Live, who owns the app.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        private static readonly SignedInGamerCollection _signedInGamers =
            new SignedInGamerCollection(new List<SignedInGamer> { new SignedInGamer("StandInGamer") });

        protected Gamer(string gamertag)
        {
            Gamertag = gamertag;
        }

        /// <summary>
        /// The gamers signed in on the console: the one stand-in gamer.
        /// </summary>
        public static SignedInGamerCollection SignedInGamers
        {
            get { return _signedInGamers; }
        }

        public string Gamertag { get; private set; }
    }

    public class SignedInGamer : Gamer
    {
        private readonly GamerPresence _presence = new GamerPresence();

        internal SignedInGamer(string gamertag)
            : base(gamertag)
        {
        }

        public bool IsSignedInToLive
        {
            get { return true; }
        }

        public GamerPresence Presence
        {
            get { return _presence; }
        }
    }

    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> gamers)
            : base(gamers)
        {
        }
    }

    /// <summary>
    /// The rich presence a gamer shows to friends; kept, shown nowhere.
    /// </summary>
    public class GamerPresence
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public string PresenceModeString { get; set; }

        public Dictionary<string, string> Properties
        {
            get { return _properties; }
        }
    }
}
