// Stand-in for the app framework's DispatcherTimerEx: a DispatcherTimer that carries a user state.
using System.Windows.Threading;

namespace IdentityMine.Xbox.Presentation.Helpers
{
    public class DispatcherTimerEx : DispatcherTimer
    {
        public object UserState { get; set; }
    }
}
