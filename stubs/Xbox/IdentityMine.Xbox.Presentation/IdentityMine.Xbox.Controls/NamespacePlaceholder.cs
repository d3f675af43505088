// Stand-in for the app framework's IdentityMine.Xbox.Controls namespace: imported by the app, nothing in it used.
namespace IdentityMine.Xbox.Controls
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
