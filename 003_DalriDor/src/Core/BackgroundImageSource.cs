/*
 * Rotates a background image for data binding: image URIs fetched from a server container are
 * stepped through by a dispatcher timer every ten seconds, and the current and upcoming images are
 * published through change-notifying properties. SetupBackgroundImage is the step shared by the
 * timer tick, Start and the fetch callback. It stops the timer, shows the image at the index,
 * advances the index cyclically and restarts the timer. With no images it falls back to a packaged
 * default image and leaves the timer stopped. SetImage pins one image and sets a flag after which
 * a rotation step only stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using BraviNor;
using IdentityMine.Xbox.Presentation.ViewModel;
using IdentityMine.Xbox.ServiceAccess;

namespace DalriDor.Core
{
    public class BackgroundImageSource : ViewModelBase
    {
        private Uri _nextBackgroundImage;
        private List<Uri> _backgroundImages;
        private Uri _currentBackgroundImage;
        private int _backgroundImageIndex;
        private DispatcherTimer _backgroundImagetimer;
        private bool isImageFixed;
        
        public Action ImageLoaded { get; set; }

        public BackgroundImageSource()
        {
            // The timer is created stopped, and rotation begins only when SetupBackgroundImage
            // runs with at least one image in the list.
            _backgroundImagetimer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromSeconds(10) };
            _backgroundImagetimer.Tick += new EventHandler(_backgroundImagetimer_Tick);

            CurrentBackgroundImage = null;
            NextBackgroundImage = null;
        }

        /// <summary>
        /// Created on first read, so callers never see null and can add or clear directly.
        /// </summary>
        public List<Uri> BackgroundImages
        {
            get
            {
                if (_backgroundImages == null)
                {
                    _backgroundImages = new List<Uri>();
                }

                return _backgroundImages;
            }
        }

        public Uri CurrentBackgroundImage
        {
            get
            {
                return _currentBackgroundImage;
            }
            set
            {
                // A notification is raised only when the value differs, so setting the same image
                // again does not refresh the binding.
                if (_currentBackgroundImage != value)
                {
                    _currentBackgroundImage = value;
                    RaisePropertyChanged("CurrentBackgroundImage");
                }
            }
        }

        public Uri NextBackgroundImage
        {
            get
            {
                return _nextBackgroundImage;
            }
            set
            {
                if (_nextBackgroundImage != value)
                {
                    _nextBackgroundImage = value;
                    RaisePropertyChanged("NextBackgroundImage");
                }
            }
        }

        void _backgroundImagetimer_Tick(object sender, EventArgs e)
        {
            SetupBackgroundImage();
        }

        private void SetupBackgroundImage()
        {
            // Stopping first means the timer runs again only in the non-empty branch, and each
            // restart begins a full ten-second wait from the moment the image changed.
            _backgroundImagetimer.Stop();
            if (!isImageFixed)
            {
                if (BackgroundImages.Count > 0)
                {
                    CurrentBackgroundImage = BackgroundImages[_backgroundImageIndex];

                    // Example: with 3 images and index 2, the current image is item 2, the index
                    // wraps to (2 + 1) % 3 = 0, and the next image is item 0.
                    _backgroundImageIndex = (_backgroundImageIndex + 1) % BackgroundImages.Count;
                    NextBackgroundImage = BackgroundImages[_backgroundImageIndex];

                    _backgroundImagetimer.Start();
                }
                else
                {
                    // Resetting the index keeps it in range for whatever list is loaded next.
                    _backgroundImageIndex = 0;

                    CurrentBackgroundImage = new Uri("/PlexXbox360Application;component/Images/HomePageBackground.png", UriKind.Relative);
                    NextBackgroundImage = null;
                }
            }
        }

        public void GetBackgroundImages(PlexServerViewModel currentServer, string url)
        {
            // The list is emptied at once, before the request completes, so a timer tick during
            // the request takes the default-image branch.
            BackgroundImages.Clear();

            currentServer.Client.GetContainerAsync(url, (request, result) =>
            {
                // On an unsuccessful result the list stays empty and the displayed images are left
                // as they were.
                if (result.IsSuccessful)
                {
                    foreach (PlexItem item in result.Container.Children)
                    {
                        var uri = item.AbsoluteUrl;
                        BackgroundImages.Add(uri);
                    }
                    Random random = new Random();
                    // The rotation starts at a random image; for an empty container Next(0, 0)
                    // returns 0 and SetupBackgroundImage shows the default image.
                    _backgroundImageIndex = random.Next(0, BackgroundImages.Count);
                    SetupBackgroundImage();

                }
            }, false, false);

        }

        /// <summary>Starts the timer that updates the background image</summary>
        public void Start()
        {
            SetupBackgroundImage();
        }

        /// <summary>Stops the timer that updates the background image</summary>
        public void Stop()
        {
            _backgroundImagetimer.Stop();
        }

        /// <summary>
        /// Sets the Background image to the given Uri
        /// </summary>
        /// <param name="imageUri">The Image Uri which is to be set as Background Image</param>
        public void SetImage(Uri imageUri)
        {
            // Setting the default image before imageUri forces a change notification even when
            // imageUri equals the image already shown.
            isImageFixed = true;
            CurrentBackgroundImage = new Uri("/PlexXbox360Application;component/Images/HomePageBackground.png", UriKind.Relative);
            CurrentBackgroundImage = imageUri;
            NextBackgroundImage = null;
            BackgroundImages.Clear();
            _backgroundImagetimer.Stop();
        }
    }
}
