// Stand-in for the HLS controller library's HlsController namespace: imported by the code, nothing in it used.
namespace HlsController
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
