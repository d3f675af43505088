namespace DalriDor.Helpers
{
    /// <summary>
    /// Sizes in percent, sent as the transcoder's subtitleSize: 60 to 250, Normal being 100.
    /// </summary>
    public enum SubtitleSize
    {
        Tiny = 60,
        Small = 80,
        Normal = 100,
        Large = 160,
        Huge = 250
    }
}
