// Stand-in for the app framework's start-up info: what the shell hands the app when it starts it.
namespace IdentityMine.Xbox.Presentation
{
    public class ApplicationStartupInfo
    {
        /// <summary>
        /// Whether the app asks for a Gold membership; the app sets it in OnInitialize.
        /// </summary>
        public bool RequireGold { get; set; }

        /// <summary>
        /// The launch (deep-link) arguments, "key=value" pairs joined by '&amp;'; null when the app
        /// was started without any.
        /// </summary>
        public string LaunchArguments { get; set; }
    }
}
