// Stand-in for the console guide helper: there is no Kinect, so the tuner is never shown.
namespace Microsoft.Xbox
{
    public static class GuideHelper
    {
        public static void ShowNuiTuner()
        {
        }
    }
}
