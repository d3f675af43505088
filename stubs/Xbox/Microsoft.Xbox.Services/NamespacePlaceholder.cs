// Stand-in for the console's Microsoft.Xbox.Services namespace: imported by the code, nothing in it used.
namespace Microsoft.Xbox.Services
{
    /// <summary>
    /// Placeholder so that the imported namespace exists.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
