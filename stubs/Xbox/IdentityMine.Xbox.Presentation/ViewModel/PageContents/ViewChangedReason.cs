// Stand-in for the app framework's ViewChangedReason: why a list or search page must query again.
namespace IdentityMine.Xbox.Presentation.ViewModel.PageContents
{
    public enum ViewChangedReason
    {
        SortChange,
        ViewChange,
        NeedsSearch
    }
}
