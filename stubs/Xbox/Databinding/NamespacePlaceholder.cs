// Stand-in for the Databinding namespace: imported by the code, nothing in it used.
namespace Databinding
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
