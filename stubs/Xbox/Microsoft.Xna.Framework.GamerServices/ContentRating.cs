// Stand-in for the console's parental content-rating check: the stand-in gamer may see everything.
namespace Microsoft.Xna.Framework.GamerServices
{
    public sealed class ContentRating
    {
        public static readonly ContentRating Unrated = new ContentRating();

        private ContentRating()
        {
        }

        public static bool CanAccess(SignedInGamerCollection gamers, ContentRating rating)
        {
            return true;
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
