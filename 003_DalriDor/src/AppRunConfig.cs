/*
 * Fixed run switches: Valralio pass checking and forced relay are off, and remote connection is
 * on.
 */
namespace DalriDor
{
    public static class AppRunConfig
    {
        public static readonly bool CheckForValralioPass = false;

        public static readonly bool ForceRelayConnection = false;

        public static readonly bool RemoteConnection = true;
    }
}
