// Stand-in for the console's parental content-rating check: unrated content is allowed unless the console's family setting blocks it.
namespace Microsoft.Xna.Framework.GamerServices
{
    public sealed class ContentRating
    {
        public static readonly ContentRating Unrated = new ContentRating();

        private ContentRating()
        {
        }

        /// <summary>
        /// The console's family setting for the signed-in gamers: whether content without a rating
        /// is blocked (off by default).
        /// </summary>
        public static bool UnratedBlocked { get; set; }

        public static bool CanAccess(SignedInGamerCollection gamers, ContentRating rating)
        {
            return rating != Unrated || !UnratedBlocked;
        }
    }

    public enum AgeGroup
    {
        Unknown,
        Child,
        Teen,
        Adult
    }
}
