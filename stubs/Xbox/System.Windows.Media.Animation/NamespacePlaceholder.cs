// Stand-in for the Silverlight System.Windows.Media.Animation namespace: imported by the code, nothing in it used.
namespace System.Windows.Media.Animation
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
