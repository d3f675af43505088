/*
 * Feeds a list of channel items to the view, filling the collection one server page at a time and
 * following each page's paging entry to the next page. The initial response sets the title and
 * total and adds items from slot 0. Each page response appends after them, and a "paging" child's
 * key becomes the address of the next request. Children carrying "settings" or "search" are left
 * out of both the items and the total. Scrolling near the loaded end requests the next page, and
 * an Error state after that request drops the stored address so no further page is asked for.
 */
using BraviNor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DalriDor
{
    public class ChannelPlexListDataSource<T> : ValralioListDataSource<T>
        where T : IPlexSourceItem
    {
        /// <summary>
        /// Key of the last "paging" child seen; null or empty means no further page is known. It is
        /// cleared when a page response arrives and when the request for it ends in Error.
        /// </summary>
        private string _nextPageSourceUrl;
        /// <summary>
        /// Switched on by any response with no track children and never switched off here. While it
        /// is false, a paging child without a settings or search key is converted like an ordinary
        /// item.
        /// </summary>
        private bool _supportAutoPaging = false;

        /// <summary>
        /// Called with the container's header and message when a response has no children but both
        /// values are set.
        /// </summary>
        public Action<string, string> ChannelFailed { get; set; }

        public ChannelPlexListDataSource()
        {
        }

        public ChannelPlexListDataSource(PlexClient client, string address, Func<PlexItem, int, T> convertFunc, int? initialItemsCount, Action<String, String> channelFailed = null)
            : base(client, address, convertFunc, initialItemsCount, false)
        {
            ChannelFailed = channelFailed;
        }

        protected override void OnInitialize()
        {
            _sourceItems = new ObservableCollection<T>();
        }

        /// <summary>
        /// Requests the next page once the last visible slot reaches the loaded end. For example,
        /// index 15 with 5 in view and 20 loaded gives 20 &gt;= 20. Otherwise any outstanding
        /// request is cancelled and its index and count bookkeeping is reset.
        /// </summary>
        protected override void OnCurrentIndexChanged()
        {
            if (TotalCount > 0)
            {
                if (_currentIndex + ItemsInView >= _loadedIndexHigh)
                {
                    if (!String.IsNullOrEmpty(_nextPageSourceUrl))
                    {
                        RequestPage(_nextPageSourceUrl);
                        // The handler unsubscribes itself on the first state change after this
                        // request, and clears the next address if that state is Error.
                        this.StateChanged += ChannelPlexListDataSource_StateChangedWithNewPagingAddress;
                    }
                }
                else if (_previousRequest != null)
                {
                    // If we have an outstanding request, abort it so we don't flood ourselves etc
                    _previousRequest.Cancel();
                    this._previousRequestIndex = 0;
                    this._previousRequestCount = 0;
                    _previousRequest = null;
                }

            }
        }

        void ChannelPlexListDataSource_StateChangedWithNewPagingAddress(object sender, EventArgs e)
        {
            this.StateChanged -= ChannelPlexListDataSource_StateChangedWithNewPagingAddress;

            if (this.State == ValralioDataSourceState.Error)
            {
                _nextPageSourceUrl = null;
            }
        }

        /// <summary>
        /// Handles the first response: it fills the collection from slot 0 and settles the total
        /// before Items is announced.
        /// </summary>
        protected override void OnInitialResponse(ValralioMediaServerResult result, bool _removePaging = false)
        {
            var container = result.Container;
            ResultContainer = container;

            ContentTitle = container.Get("title");
            TotalCount = container.Get<Int32>("totalSize");
            // Without a totalSize (0), the child count is used, which still includes paging,
            // settings and search children; these are subtracted further down.
            if (TotalCount == 0)
            {
                TotalCount = container.Children.Count;
            }

            if (_initialItemsCount != null)
            {
                // With _removePaging the total is capped at the requested initial count. For
                // example, totalSize 120 with a count of 50 gives 50.
                if (_removePaging)
                {
                    if (TotalCount > _initialItemsCount.GetValueOrDefault() && _initialItemsCount != null)
                    {
                        TotalCount = (int)_initialItemsCount;
                    }
                }
            }

            var header = container.Get("header");
            var message = container.Get("message");
            if (container.Children.Count == 0 && !String.IsNullOrEmpty(header) && !String.IsNullOrEmpty(message))
            {
                if (ChannelFailed != null)
                {
                    ChannelFailed(header, message);
                }
                        
            }

            // Paging children are counted only in a container with no track child; a container
            // with tracks does not switch auto paging on.
            var currentContainsTracks = container.Children.Any(p => p.Get("type") == "track");
            var pagingNumber = 0;
            if (!currentContainsTracks)
            {
                _supportAutoPaging = true;
                var multiplePages = container.Children.Where(p => !String.IsNullOrEmpty(p.Get("paging"))).ToList();
                if (multiplePages != null)
                {
                    pagingNumber = multiplePages.Count;
                }
            }
            var nonRelevantTiles = container.Children.Where(p => !String.IsNullOrEmpty(p.Get("settings")) || !String.IsNullOrEmpty(p.Get("search"))).ToList();
            if (nonRelevantTiles != null)
            {
                // Example: 30 children with 2 settings or search tiles and 1 paging entry give a
                // total of 27, which matches the 27 slots the loop below numbers.
                TotalCount -= nonRelevantTiles.Count + pagingNumber;
            }
            
            // startingIndex advances even when the converter returns null, so Index values follow
            // the server's order with a gap where an item was skipped.
            int startingIndex = 0;
            foreach (var item in container.Children)
            {
                if (_supportAutoPaging && !String.IsNullOrEmpty(item.Get("paging")))
                {
                    var newPage = item.Get("key");
                    // When there are several paging children, the key of the last one wins.
                    _nextPageSourceUrl = newPage;
                }

                else if ((String.IsNullOrEmpty(item.Get("settings")) && String.IsNullOrEmpty(item.Get("search"))))
                {
                    var wrapped = _convertFunc(item, startingIndex);
                    if (wrapped != null)
                    {
                        wrapped.Index = startingIndex;
                        _sourceItems.Add(wrapped);
                    }
                    startingIndex++;
                }
            }

            _loadedIndexLow = 0;
            // The loaded range ends just past the last numbered slot; OnCurrentIndexChanged
            // compares the view position against this value.
            _loadedIndexHigh = startingIndex;

            State = ValralioDataSourceState.Updated;
            NotifyPropertyChanged("Items");

        }

        /// <summary>
        /// Appends a further page. The next-page address is read and cleared first, so a paging
        /// child in this page sets the address for the following request.
        /// </summary>
        protected override void OnPageResponse(ValralioMediaServerRequest request, ValralioMediaServerResult result)
        {
            var container = result.Container;
            bool pageToNextIndex = false;
            if (!String.IsNullOrEmpty(_nextPageSourceUrl))
            {
                pageToNextIndex = true;
                _nextPageSourceUrl = null;
            }

            var currentContainsTracks = container.Children.Any(p => p.Get("type") == "track");
            var pagingNumber = 0;
            
            if (!currentContainsTracks)
            {
                _supportAutoPaging = true;

                var multiplePages = container.Children.Where(p => !String.IsNullOrEmpty(p.Get("paging"))).ToList();
                if (multiplePages != null)
                {
                    pagingNumber = multiplePages.Count;
                }
            }

            var counter = container.Children.Count();
            var nonRelevantTiles = container.Children.Where(p => !String.IsNullOrEmpty(p.Get("settings")) || !String.IsNullOrEmpty(p.Get("search"))).ToList();
            if (nonRelevantTiles != null)
            {
                // counter is this page's number of real items, found with the same subtraction
                // used for the initial total.
                counter = container.Children.Count - (nonRelevantTiles.Count + pagingNumber);
            }

            // Without an explicit Start, a followed page begins at the current total, read before
            // the total is updated below. For example, 27 loaded plus 25 new items fill slots 27
            // to 51.
            int start = request.Start != null ? request.Start.Value : pageToNextIndex ? TotalCount : 0;
            int count = counter;
            int end = start + count;

            int totalCount = container.Get<int>("totalSize");
            // Without a totalSize the total grows by this page's item count; with one, the
            // server's figure replaces the total.
            if (totalCount == 0)
            {
                TotalCount += counter;
            }
            else
            {
                TotalCount = totalCount;
            }

            int bufferFactor = BufferCount;

            int startingIndex = start;
            for (int index = 0; index < container.Children.Count; index++)
            {
                var item = container.Children[index];
                if (_supportAutoPaging && !String.IsNullOrEmpty(item.Get("paging")))
                {
                    var newPage = item.Get("key");
                    _nextPageSourceUrl = newPage;
                }
                else if ((String.IsNullOrEmpty(item.Get("settings")) && String.IsNullOrEmpty(item.Get("search"))))
                {
                    var wrapped = _convertFunc(item, startingIndex);
                    if (wrapped != null)
                    {
                        wrapped.Index = startingIndex;
                        _sourceItems.Add(wrapped);
                    }
                    startingIndex++;
                }
            }

            _loadedIndexLow = start;
            // The loaded range becomes just this page, so the next request fires once the view
            // nears its end.
            _loadedIndexHigh = end;

            State = ValralioDataSourceState.Updated;
            NotifyPropertyChanged("Items");
        }

        public void Shuffle(WrappedItem firstItem, int seed, Action callback)
        {
            callback();
        }
        private void SwapItems(int first, int second)
        {
        }

        public ChannelPlexListDataSource<T> Clone()
        {
            return null;
        }

    }
}
