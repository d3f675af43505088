// Stand-in for the app framework's SignInState: whether any console profile is signed in, and to Live.
namespace IdentityMine.Xbox.Presentation.ViewModel
{
    public enum SignInState
    {
        NotSignedIn,
        SignedInNoProfile,
        SignedInLocal,
        SignedIn,

        /// <summary>
        /// A gamer signed in to Live; another name for SignedIn.
        /// </summary>
        Gamer = SignedIn
    }
}
