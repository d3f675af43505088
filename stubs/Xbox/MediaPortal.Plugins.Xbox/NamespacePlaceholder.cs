// Stand-in for the media plugin namespace MediaPortal.Plugins.Xbox: imported by the code, nothing in it used.
namespace MediaPortal.Plugins.Xbox
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
