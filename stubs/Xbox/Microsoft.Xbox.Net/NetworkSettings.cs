// Stand-in for the console's network settings: the receive timeout the app saves and restores.
namespace Microsoft.Xbox.Net
{
    public static class NetworkSettings
    {
        /// <summary>
        /// Receive timeout in milliseconds; kept, not applied to any request.
        /// </summary>
        public static int ReceiveTimeout { get; set; }
    }
}
