// Stand-in for the console framework's RequestStreamKind (IdentityMine.Xbox.ServiceAccess).
namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// What body a request sends. None sends a GET with no body; every other kind sends a POST
    /// (unless ModifyRequest changes the method). Empty sends a zero-length body; Form,
    /// FormParams and FormUrlEncoded send the AddParam pairs url-encoded; RawContent and RawText
    /// send the SetRawText text as UTF-8.
    /// </summary>
    public enum RequestStreamKind
    {
        None,
        Empty,
        Form,
        FormParams,
        FormUrlEncoded,
        RawContent,
        RawText
    }
}
