// Stand-in for the Silverlight MediaElementState enumeration.
namespace System.Windows.Controls
{
    public enum MediaElementState
    {
        Closed = 0,
        Opening = 1,
        Individualizing = 2,
        AcquiringLicense = 3,
        Buffering = 4,
        Playing = 5,
        Paused = 6,
        Stopped = 7
    }
}
