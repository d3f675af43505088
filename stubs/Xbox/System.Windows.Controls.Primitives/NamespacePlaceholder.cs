// Stand-in for the Silverlight System.Windows.Controls.Primitives namespace: imported by the code, nothing in it used.
namespace System.Windows.Controls.Primitives
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
