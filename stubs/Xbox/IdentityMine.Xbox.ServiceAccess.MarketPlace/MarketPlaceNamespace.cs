// Stand-in for the console framework's marketplace namespace (IdentityMine.Xbox.ServiceAccess.MarketPlace): imported by the app, nothing in it is called.
namespace IdentityMine.Xbox.ServiceAccess.MarketPlace
{
    /// <summary>
    /// Keeps the namespace in the assembly so that the app's using directive resolves.
    /// </summary>
    internal static class MarketPlaceNamespace
    {
    }
}
