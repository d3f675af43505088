namespace DalriDor.Helpers
{
    /// <summary>
    /// Normal is 0 while the other sizes climb from 60 to 250, so ordering by value puts Normal
    /// first.
    /// </summary>
    public enum SubtitleSize
    {
        Tiny = 60,
        Small = 80,
        Normal = 0,
        Large = 160,
        Huge = 250
    }
}
