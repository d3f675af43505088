// Stand-in for the app framework's per-profile data base: what every profile store keeps.
namespace IdentityMine.Xbox.Presentation.Storage
{
    public class ProfileDataBase
    {
        /// <summary>
        /// Whether the profile has been told once that its activity is shared.
        /// </summary>
        public bool HasReceivedPresenceNotification { get; set; }
    }
}
