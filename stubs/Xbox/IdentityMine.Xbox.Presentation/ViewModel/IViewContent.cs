// Stand-in for the app framework's IViewContent: what the navigation stack shows and tells about navigation.
namespace IdentityMine.Xbox.Presentation.ViewModel
{
    public interface IViewContent
    {
        string Title { get; }

        /// <summary>
        /// A free tag the app sets on a page (e.g. "FromRemote").
        /// </summary>
        string Context { get; set; }

        /// <summary>
        /// True when B on this page asks to leave the app.
        /// </summary>
        bool BackButtonExits { get; }

        void OnNavigateTo();

        void OnNavigateFrom();

        void OnDialogClosed();
    }
}
