// Stand-in for the console's system music player: nothing plays, so pause and resume do nothing.
namespace Microsoft.Xbox.Media
{
    public static class MusicPlayer
    {
        public static void Pause()
        {
        }

        public static void Resume()
        {
        }
    }
}
