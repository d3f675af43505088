/*
 * Account sign-in states, numbered implicitly from 0 to 10, with Unknown as the default;
 * DeepLinkSupport waits for SignedIn before it shows deep-link failure dialogs.
 */
namespace DalriDor
{
    public enum ValralioAccountStatusKind
    {
        Unknown,
        ErrorSigningIntoValralio,
        ErrorSigningIntoValralioActivationCode,
        SignedIn,
        NoGamerSignedIn,
        NotSignedIntoValralio_WithPassword,
        NotSignedIntoValralio_WithValralioCode,
        CheckingValralioSignInStatus,
        SigningIn,
        SigningOut,
        FailedContentSafety
    }
}
