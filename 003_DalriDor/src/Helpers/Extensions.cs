/*
 * Display helpers for media items. VideoMetaData carries playback details, and Extensions turns
 * time spans, dates and HTML summaries into readable localized text. Extensions also builds
 * transcoded image URIs and media-flag image URIs for an item. Its rating dialog offers star
 * choices whose actions send the rating to the server. Stars from 0 to 5 map to a 0 to 10 scale:
 * the value is doubled when sent and halved when shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using IdentityMine.Xbox.Presentation.Prompts;
using IdentityMine.Xbox.ServiceAccess;
using IdentityMine.Xbox.Presentation.ViewModel.ModalContents;
using BraviNor;
using PlexResources;
using DalriDor.Dialogs;
using DalriDor.ModelContents;
using DalriDor.Tiles;
using HlsController;

namespace DalriDor.Helpers
{
    public class VideoMetaData
    {
        public string Title { get; set; }

        public string LongTitle { get; set; }

        public Uri BackgroundImageUri { get; set; }

        public TimeSpan LastPosition { get; set; }

        public string SubTitle { get; set; }
    }

    public static class Extensions
    {

        public static string ToFriendlyRuntimeString(this TimeSpan timespan)
        {
            // Under an hour with no whole minute shows seconds only, e.g. 45 s gives "45" plus the
            // seconds text.
            if ((timespan.TotalHours < 1) && (timespan.Minutes < 1))
            {
                return string.Format("{0} {1}", timespan.Seconds, AppStrings.SecondsText);
            }
            else if (timespan.TotalHours < 1)
            {
                // Seconds are shown only for 1 to 5 minutes with leftover seconds. For example,
                // 3:20 gives the compact "3" minutes and "20" seconds form, while 12:30 drops the
                // seconds and gives "12" plus the minutes text.
                return (timespan.Minutes > 5 || timespan.Seconds == 0) ?
                    string.Format("{0} {1}", timespan.Minutes, AppStrings.MinutesText) : string.Format("{0}{1} {2}{3}", timespan.Minutes, AppStrings.MinutesText, timespan.Seconds, AppStrings.SecondsSmallText);
            }
            else
            {
                // Hours use floor of TotalHours, so 25:10 shows 25 hours and 10 minutes. Seconds
                // are never shown here: 1:00:40 gives just "1" plus the hours text.
                return (timespan.Minutes == 0) ?
                    string.Format("{0} {1}", (int)Math.Floor(timespan.TotalHours), AppStrings.HoursText) : string.Format("{0}{1} {2}{3}", (int)Math.Floor(timespan.TotalHours), AppStrings.HoursSmallText, timespan.Minutes, AppStrings.MinutesText);
            }
        }

        //ImageSourceAddress
        public static Uri GetImage(this PlexItem _parentItem, PlexItemTileImageKind pageKind, string propertyName)
        {

            // Returns null when the item has no address for propertyName. Otherwise it requests a
            // photo transcode at the resolution used for tiles of pageKind.
            var address = _parentItem.ToImageSourceAddress(propertyName);
            Uri parenthumb = null;

            if (!string.IsNullOrEmpty(address))
            {
                parenthumb = PlexClient.GetPhotoTranscodeUri(_parentItem.Client, ValralioItemTileBase.GetItemImageResolution(pageKind), address);
            }

            return parenthumb;
        }

        public static ObservableCollection<Uri> ToMediaFlags(this PlexMedia media)
        {
            // The media serves as its own attribute source.
            return ToMediaFlags(media, media);
        }
        public static ObservableCollection<Uri> ToMediaFlags(this PlexMedia media, ValralioObject source)
        {
            var mediaflags = new ObservableCollection<Uri>();

            if (media != null)
            {
                var client = PlexClient.FromItem(media.Parent);

                // For a MyPlex client, flag URLs are made absolute against the current server's
                // client instead.
                if (client.IsMyPlex)
                {
                    client = MainViewModel.Instance.Account.CurrentServer.Client;
                }

                if (client != null)
                {
                    // Checks up to three flags in this order: resolution, audio codec, channels. A
                    // flag with no address is skipped, so the list may be shorter or empty.
                    var tocheck = new string[] { "videoResolution", "audioCodec", "audioChannels" };
                    foreach (var check in tocheck)
                    {
                        string f = media.Parent.GetMediaFlagAddress(source, check, check);
                        if (!string.IsNullOrEmpty(f))
                        {
                            mediaflags.Add(new Uri(client.MakeAbsoluteUrl(f)));
                        }
                    }
                }
            }


            return mediaflags;
        }

        public static string ToFriendlyDate(this DateTime date)
        {
            // MinValue and MaxValue mean no date and give an empty string.
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
            {
                return string.Empty;
            }
            else
            {
                return ApplyMonthsLocalization(date);
            }
        }

        private static string ApplyMonthsLocalization(DateTime date)
        {
            // Formats with the localized pattern, then replaces the English name of the date's
            // month with its localized text. If the formatted text does not contain that English
            // name, Replace leaves it unchanged.
            string friendlydate = date.ToString(AppStrings.FullDateFormat);
            switch (date.Month)
            {
                case 1:
                    friendlydate = friendlydate.Replace("January", AppStrings.JanuaryText);
                    break;
                case 2:
                    friendlydate = friendlydate.Replace("February", AppStrings.FebruaryText);
                    break;
                case 3:
                    friendlydate = friendlydate.Replace("March", AppStrings.MarchText);
                    break;
                case 4:
                    friendlydate = friendlydate.Replace("April", AppStrings.AprilText);
                    break;
                case 5:
                    friendlydate = friendlydate.Replace("May", AppStrings.MayText);
                    break;
                case 6:
                    friendlydate = friendlydate.Replace("June", AppStrings.JuneText);
                    break;
                case 7:
                    friendlydate = friendlydate.Replace("July", AppStrings.JulyText);
                    break;
                case 8:
                    friendlydate = friendlydate.Replace("August", AppStrings.AugustText);
                    break;
                case 9:
                    friendlydate = friendlydate.Replace("September", AppStrings.SeptemberText);
                    break;
                case 10:
                    friendlydate = friendlydate.Replace("October", AppStrings.OctoberText);
                    break;
                case 11:
                    friendlydate = friendlydate.Replace("November", AppStrings.NovemberText);
                    break;
                case 12:
                    friendlydate = friendlydate.Replace("December", AppStrings.DecemberText);
                    break;
            }

            return friendlydate;
        }

        //Strip HTML from Summary Properties.
        public static string ParseHtml(this string html)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(html)) return html;

            // Decoding first turns encoded tags into real ones, so they are converted or stripped
            // as well. The two-character escapes backslash-r-backslash-n are replaced before
            // backslash-n, so the pair becomes one newline rather than leaving a stray
            // backslash-r.
            var parsedhtml = HttpUtility.HtmlDecode("" + html)
                .Replace("<br />", Environment.NewLine)
                .Replace("<br>", Environment.NewLine)
                .Replace("</p>", Environment.NewLine + Environment.NewLine)
                .Replace("”", "\"")
                .Replace("\\r\\n", Environment.NewLine)
                .Replace("<li>", Environment.NewLine)
                .Replace("\\n", Environment.NewLine);

            return StripHtml(parsedhtml);
        }

        public static string StripHtml(this string html)
        {
            if (string.IsNullOrEmpty(html)) return html;

            // The non-greedy pattern removes each tag, including tags that span newlines, and
            // keeps the text between them, e.g. "<b>Hi</b>" gives "Hi".
            return Regex.Replace(html, @"<(.|\n)*?>", string.Empty);
        }

        public static void RateItem(this PlexItem _plexitem, Action<double> OnRated = null)
        {
            var rating = new StarRatingModalContent() { Title = AppStrings.RateText };
            // Integer division halves the 0 to 10 item rating into stars, e.g. 7 gives 3.
            rating.CurrentRating = Convert.ToInt32(_plexitem.Rating) / 2;

            var choices = new List<ChoiceItem>();
            // Six choices, from unrate (0) through five stars, each built with the same item and
            // callback.
            choices.Add(BuildTiles(_plexitem, AppStrings.RatingUnrateStarText, 0,OnRated));
            choices.Add(BuildTiles(_plexitem, AppStrings.RatingOneStarText, 1, OnRated));
            choices.Add(BuildTiles(_plexitem, AppStrings.RatingTwoStarText, 2, OnRated));
            choices.Add(BuildTiles(_plexitem, AppStrings.RatingThreeStarText, 3, OnRated));
            choices.Add(BuildTiles(_plexitem, AppStrings.RatingFourStarText, 4, OnRated));
            choices.Add(BuildTiles(_plexitem, AppStrings.RatingFiveStarText, 5, OnRated));

            if (choices.Count > 0)
            {
                foreach (var choice in choices)
                {
                    rating.Items.Add(choice);
                }
            }
            // Shows the dialog and returns at once. The rating is sent only when a choice's action
            // runs.
            MainViewModel.Instance.ShowDialog(rating);
        }

        /// <summary>
        /// Builds the rate request path up front from the item's ratingKey, an identifier that
        /// depends on whether the client is MyPlex, and the star count doubled, e.g. 3 stars sends
        /// rating 6.
        /// </summary>
        private static ChoiceItem BuildTiles(PlexItem _plexitem, string vuiText, int rating, Action<double> OnRated = null)
        {
            //http://127.0.0.1:32400/:/rate?key=705&identifier=com.plexapp.plugins.library&rating=5
            QueryStringBuilder qs = new QueryStringBuilder()
            {
                {"key", _plexitem.Get("ratingKey")},
                {"identifier", _plexitem.Client.IsMyPlex ? "com.plexapp.plugins.myplex" : "com.plexapp.plugins.library"},
                {"rating", Convert.ToString(rating * 2 )}
            };

            var plexrate = string.Format(":/rate{0}", qs.ToString());
            var text = string.Empty;

            // Rating holds the star count and Tag holds the doubled 0 to 10 value written back to
            // the item. Text is left empty.
            ChoiceItem RatingChoice = new PlexRatingChoiceItem()
            {
                Text = text,
                VuiText = vuiText,
                Rating = rating,
                Tag = rating * 2,
                ChoiceAction = (item) =>
                {
                    _plexitem.Client.SendRequestAsync(plexrate, (request, result) =>
                    {
                        // Only a successful request updates the item's rating from Tag and passes
                        // it to OnRated. On failure the item keeps its old rating and no callback
                        // runs.
                        if (result.IsSuccessful)
                        {
                            _plexitem.Rating = Convert.ToDouble(item.Tag);

                            if (OnRated != null)
                            {
                                OnRated(_plexitem.Rating.Value);
                            }
                        }
                    });
                }
            };

            return RatingChoice;
        }
    }
}
