// Stand-in for the console's Microsoft.Xbox.Tv.Interfaces.Media namespace: imported by the code, nothing in it used.
namespace Microsoft.Xbox.Tv.Interfaces.Media
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
