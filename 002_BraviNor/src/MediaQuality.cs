/*
 * Quality levels whose underlying numbers run from 24 to 99, spaced 25 apart.
 */
namespace BraviNor
{
    public enum MediaQuality
    {
        Low = 24,
        Medium = 49,
        High = 74,
        Highest = 99
    }
}
