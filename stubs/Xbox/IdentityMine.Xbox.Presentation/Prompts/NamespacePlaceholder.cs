// Stand-in for the app framework's IdentityMine.Xbox.Presentation.Prompts namespace: imported by the app, nothing in it used.
namespace IdentityMine.Xbox.Presentation.Prompts
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
