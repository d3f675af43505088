namespace DalriDor
{
    /// <summary>
    /// Valralio Source Item provides a common interface for navigating
    /// items from a data source.
    /// </summary>
    public interface IPlexSourceItem
    {
        /// <summary>
        /// Position of the item within its data source.
        /// </summary>
        int Index { get; set; }
    }
}
