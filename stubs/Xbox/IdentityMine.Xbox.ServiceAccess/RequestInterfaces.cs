// Stand-in for the console framework's request interfaces (IdentityMine.Xbox.ServiceAccess).
namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// A submitted request as handed back to its callback.
    /// </summary>
    public interface IRequestBase
    {
        string FriendlyName { get; }
    }

    /// <summary>
    /// A submitted request as returned by DataProvider, so that it can be cancelled.
    /// </summary>
    public interface IRequestItem
    {
        void Cancel();
    }

    /// <summary>
    /// The request a result is processed for.
    /// </summary>
    public interface IWebRequest
    {
    }
}
