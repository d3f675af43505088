/*
 * Returns true when the two flag values share any set bit, not only when all of them are set.
 */
namespace BraviNor
{
	public static class PlexProvidesExtensions
	{
		public static bool HasFlag(this PlexProvides values, PlexProvides value)
		{
			return ((values & value) != 0);
		}
	}
}
