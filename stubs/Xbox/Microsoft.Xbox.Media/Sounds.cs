// Stand-in for the console's navigation sounds switch.
namespace Microsoft.Xbox.Media
{
    public static class Sounds
    {
        private static bool _isEnabled = true;

        public static bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }
    }
}
