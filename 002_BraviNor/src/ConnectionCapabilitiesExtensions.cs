/*
 * Tests whether a capability set shares any bit with the given flags.
 */
namespace BraviNor
{
    public static class ConnectionCapabilitiesExtensions
    {
        public static bool HasFlag(this ConnectionCapabilities caps, ConnectionCapabilities cap)
        {
            return (caps & cap) != 0;
        }
    }
}
