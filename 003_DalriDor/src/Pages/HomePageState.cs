namespace DalriDor.Pages
{
    /// <summary>
    /// The scanning state of the Home
    /// </summary>
    public enum HomePageState
    {
        /// <summary>
        /// Unknown.  Initialized state.
        /// </summary>
        Unknown,
        /// <summary>
        /// Discovering about our servers
        /// </summary>
        Discovering,
        /// <summary>
        /// Getting updated information about hubs/libraries/etc.
        /// </summary>
        Updating,
        /// <summary>
        /// No home screen available.  May need to wait to refresh.
        /// </summary>
        Unavailable,
        /// <summary>
        /// Ready to be displayed.
        /// </summary>
        Ready
    }
}
