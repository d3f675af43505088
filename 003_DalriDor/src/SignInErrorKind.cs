/*
 * Sign-in failure causes, numbered implicitly from 0, with Unknown as the default.
 */
namespace DalriDor
{
    public enum SignInErrorKind
    {
        Unknown,
        NetworkError,
        BadLogin,
        ValralioPassRequired
    }
}
