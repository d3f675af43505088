// Stand-in for the console's optional media update: installed.
namespace Microsoft.Xbox.Media
{
    public static class OptionalMediaUpdate
    {
        public static bool IsInstalled
        {
            get { return true; }
        }
    }
}
