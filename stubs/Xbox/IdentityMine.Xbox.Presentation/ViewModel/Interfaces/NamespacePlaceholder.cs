// Stand-in for the app framework's IdentityMine.Xbox.Presentation.ViewModel.Interfaces namespace: imported by the app, nothing in it used.
namespace IdentityMine.Xbox.Presentation.ViewModel.Interfaces
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
