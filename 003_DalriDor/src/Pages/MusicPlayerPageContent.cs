/*
 * Page content for the full music player. OnNavigateTo stops theme music, hides the mini player,
 * blanks the Y-button legend, removes the global search voice command and subscribes to the end of
 * the playlist. When the playlist ends, the app goes back. OnNavigateFrom shows the mini player
 * again, restores search, clears two busy keys and unsubscribes; theme music is not restarted.
 */
using IdentityMine.Xbox.Presentation.ViewModel.PageContents;
using System;
using System.Windows.Controls.Primitives;

namespace DalriDor.Pages
{
    public class MusicPlayerPageContent : PageContentBase
    {
        public MusicPlayerPageContent() :base()
        {
        }

        public override void OnNavigateTo()
        {
            //Turn off any other background music.
            MainViewModel.Instance.ThemeMusicPlayback.Stop();
            MainViewModel.Instance.NowPlaying.HideMiniPlayer();
            //When the playlist is done, nav back to wherever we started
            MainViewModel.Instance.NowPlaying.OnPlaylistEnd += NowPlaying_OnPlaylistEnd;
            MainViewModel.Instance.Legend.YButtonText = string.Empty;
            MainViewModel.Instance.Vui.RemoveVuiCommand(MainViewModel.Instance.SearchVuiCommand);
            // The base handler runs after the page's own setup.
            base.OnNavigateTo();
        }

        private void NowPlaying_OnPlaylistEnd(object sender, EventArgs e)
        {
            MainViewModel.Instance.GoBack();
        }

        public override void OnNavigateFrom()
        {

            MainViewModel.Instance.SetAppBusy("OptionalMediaUpdate", false);
            MainViewModel.Instance.SetAppBusy("LoadingPlaylist", false);
            MainViewModel.Instance.NowPlaying.ShowMiniPlayer();
            // Pairs with the subscription in OnNavigateTo, so ending a later playlist does not
            // navigate back from another page.
            MainViewModel.Instance.NowPlaying.OnPlaylistEnd -= NowPlaying_OnPlaylistEnd;
              
            MainViewModel.Instance.Vui.AddVuiCommand(MainViewModel.Instance.SearchVuiCommand, IdentityMine.Xbox.Presentation.ViewModel.VuiCommandKind.GlobalCommand);
            MainViewModel.Instance.Legend.YButtonText = PlexResources.AppStrings.SearchText;
            base.OnNavigateFrom();
        }


    }
}
