/*
 * Read-only view of one PlexItem, with each property reading an item attribute by key. When the
 * item is null, the text properties return an empty string and Rating returns 0.0.
 */
using System;
using System.Globalization;
using BraviNor;

namespace DalriDor
{
    /// <summary>
    /// TV Show Class specific for TV VUI components
    /// </summary>
    public class TVShow
    {
        /// <summary>
        /// May be null; every getter checks it before reading.
        /// </summary>
        private PlexItem _item;

        public TVShow(PlexItem item)
        {
            this._item = item;
        }

        public string Title
        {
            get
            {
                if (_item != null)
                {
                    return _item.Get("title");
                }
                return string.Empty;
            }
        }

        public string Genre
        {
            get
            {
                if (_item != null)
                {
                    // Only the first Genre tag is returned, even if the item has several.
                    return _item.GetFirstTag("Genre");
                }
                return string.Empty;
            }
        }

        public string Year
        {
            get
            {
                if (_item != null)
                {
                    return _item.Get("year");
                }
                return string.Empty;
            }
        }

        public string ContentRating
        {
            get
            {
                if (_item != null)
                {
                    return _item.Get("contentRating");
                }
                return string.Empty;
            }
        }

        public string Summary
        {
            get
            {
                if (_item != null)
                {
                    return _item.Get("summary");
                }
                return string.Empty;
            }
        }

        public double Rating
        {
            get
            {
                double rating = 0.0;

                if (_item != null)
                {
                    if (!string.IsNullOrEmpty(_item.Get("rating")))
                    {
                        rating = Convert.ToDouble(_item.Get("rating"), CultureInfo.InvariantCulture);
                    }
                }

                return rating;
            }
        }
    }

}
