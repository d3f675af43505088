/*
 * Serves a list whose slots all exist from the start: a VirtualizedList sized to the total hands
 * out placeholder slots and fills them as server pages arrive. The initial response sets the total
 * and fills the first slots. Moving the current index asks for more around it, and page responses
 * write into slots by position and widen the loaded range. An optional start-up tile takes slot 0,
 * so slot numbers run one ahead of server indexes, and the RequestPage override translates between
 * the two. Shuffle reorders content without moving slots, and Clone builds a new source from the
 * cached contents.
 */
using BraviNor;
using DalriDor.Tiles;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalriDor
{
    public class VirtualizedPlexListDataSource<T> : ValralioListDataSource<T>
        where T : IPlexSourceItem
    {
        private Func<int, object> _placeHolderFunc;
        /// <summary>
        /// When set, the initial response shows only track children and takes the other children
        /// out of the total.
        /// </summary>
        private bool _listOnlyforTracks = false;
        /// <summary>
        /// Extra tile placed in slot 0 when the list is not empty; see StartupTileOffset.
        /// </summary>
        private ValralioItemActionContent _additionalTileonStartup;
        
        /// <summary>
        /// When true, items come from the first child's Extras rather than from the container's
        /// children.
        /// </summary>
        public bool IsExtras { get; set; }

        private VirtualizedList _virtualList = new VirtualizedList();

        public VirtualizedPlexListDataSource()
        {
        }

        public VirtualizedPlexListDataSource(PlexClient client, string address, Func<PlexItem, int, T> convertFunc, Func<int, object> noItem, int? pageSize = null)
            : base(client, address, convertFunc, pageSize, false)
        {
            _placeHolderFunc = noItem;
        }

        public VirtualizedPlexListDataSource(bool _includeRelated, PlexClient client, string address, Func<PlexItem, int, T> convertFunc, Func<int, object> noItem, int? pageSize)
            : base(client, address, convertFunc, pageSize, _includeRelated)
        {
            _placeHolderFunc = noItem;
        }

        public VirtualizedPlexListDataSource(bool _includeRelated, PlexClient client, string address, Func<PlexItem, int, T> convertFunc, Func<int, object> noItem, int? pageSize, bool listOnlyforTracks)
            : base(client, address, convertFunc, pageSize, _includeRelated)
        {
            _placeHolderFunc = noItem;
            _listOnlyforTracks = listOnlyforTracks;
        }

        public VirtualizedPlexListDataSource(PlexClient client, string address, Func<PlexItem, int, T> convertFunc, Func<int, object> noItem, int? pageSize, bool listOnlyforTracks)
            : base(client, address, convertFunc, pageSize, false)
        {
            _placeHolderFunc = noItem;
            _listOnlyforTracks = listOnlyforTracks;
        }

        public VirtualizedPlexListDataSource(PlexClient client, string address, Func<PlexItem, int, T> convertFunc, Func<int, object> noItem, int? pageSize, ValralioItemActionContent actionContent)
            : base(client, address, convertFunc, pageSize, false)
        {
            _placeHolderFunc = noItem;
            _additionalTileonStartup = actionContent;
        }

        protected override void OnInitialize()
        {
        }

        /// <summary>
        /// Builds a window of BufferCount slots on each side of the view and picks one of four
        /// moves. For example, buffer 10, 5 in view, index 50 and total 100 give a window of 40 to
        /// 65.
        /// </summary>
        protected override void OnCurrentIndexChanged()
        {
            if (TotalCount > 0)
            {
                int bufferFactor = BufferCount;

                int lowIndex = Math.Max(_currentIndex - bufferFactor, 0);
                int highIndex = Math.Min(_currentIndex + ItemsInView + bufferFactor, TotalCount);

                if (_currentIndex < _loadedIndexLow || _currentIndex > _loadedIndexHigh)
                {
                    // We are way outside of the loaded items, so just fetch request
                    RequestPage(lowIndex, highIndex - lowIndex);
                }
                else if (_currentIndex + ItemsInView >= _loadedIndexHigh)
                {
                    // Nearing the end

                    if (_loadedIndexHigh < TotalCount)
                    {
                        // Extends the range by up to one buffer without passing the total. For
                        // example, loaded up to 60 of 65 asks for 5 slots from 60.
                        RequestPage(_loadedIndexHigh, Math.Min(bufferFactor, TotalCount - _loadedIndexHigh));
                    }
                }
                else if (_currentIndex - ItemsInView < _loadedIndexLow)
                {
                    // Nearing the start

                    if (_loadedIndexLow > 0)
                    {
                        // Reaches back by up to one buffer without going below 0. For example,
                        // loaded from slot 4 asks for 4 slots from 0.
                        RequestPage(Math.Max(_loadedIndexLow - bufferFactor, 0), Math.Min(bufferFactor, _loadedIndexLow));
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

        /// <summary>
        /// Sizes the list and fills its first slots. The total must be final before Reset, because
        /// Reset fixes the Count the view sees.
        /// </summary>
        protected override void OnInitialResponse(ValralioMediaServerResult result, bool _removePaging = false)
        {
            var container = result.Container;
            ResultContainer = container;
            ContentTitle = container.Get("title");
            TotalCount = container.Get<Int32>("totalSize");
            if (TotalCount == 0)
            {
                TotalCount = container.Children.Count;
            }

            if (_initialItemsCount != null)
            {
                if (_removePaging)
                {
                    if (TotalCount > _initialItemsCount.GetValueOrDefault() &&  _initialItemsCount != null)
                    {
                        TotalCount = (int)_initialItemsCount;
                    }
                }
            }
            
            if (_listOnlyforTracks)
            {
                var relatedList = container.Children.Where(p => p.Type != PlexItemType.TrackItem).ToList();
                if (relatedList != null)
                {
                    // Non-track children leave the total. For example, 12 children with 2
                    // non-tracks give 10.
                    TotalCount -= relatedList.Count;
                }
            }

            if (_additionalTileonStartup != null && TotalCount > 0)
            {
                // The start-up tile takes an extra slot, but only when there is something to show.
                TotalCount += 1;
            }
         
            if (IsExtras)
            {
                // For extras, the total is the first child's extras count, overriding every
                // adjustment above.
                TotalCount = container.Children[0].Extras.Children.Count;
            }
            // After this, any slot not yet filled is created on read, with placeholder content
            // when a placeholder function was given.
            _virtualList.Reset(TotalCount, _placeHolderFunc);
            _sourceItems = _virtualList;

            var loadedItems = 0;

            if (_additionalTileonStartup != null && TotalCount > 0)
            {
                _virtualList.InsertItem(loadedItems, _additionalTileonStartup);
                loadedItems = 1;
            }
            var itemsListToUse = container.Children;
            if (IsExtras)
            {
                itemsListToUse = container.Children[0].Extras.Children;
            }

            foreach (var item in itemsListToUse)
            {
                if (!_listOnlyforTracks || item.Type == PlexItemType.TrackItem)
                {
                    var wrapped = _convertFunc(item, loadedItems);
                    if (wrapped != null)
                    {
                        wrapped.Index = loadedItems;
                        _virtualList.InsertItem(loadedItems, wrapped);
                    }
                    // Counts every item that passes the filter, even when the converter returns
                    // null; that slot is left to be created on read.
                    loadedItems++;
                }
            }

            _loadedIndexLow = 0;
            // The loaded range runs from slot 0 to just past the last item, including the start-up
            // tile.
            _loadedIndexHigh = loadedItems;

            State = ValralioDataSourceState.Updated;
            NotifyPropertyChanged("Items");
        }

        /// <summary>
        /// Writes a page into slots starting at the server's start plus the tile offset. For
        /// example, Start 20 with a start-up tile fills slots 21 onward. A slot that already holds
        /// real content keeps it, because InsertItem replaces only placeholders.
        /// </summary>
        protected override void OnPageResponse(ValralioMediaServerRequest request, ValralioMediaServerResult result)
        {
            var container = result.Container;
            var count = 0;
            int start = (request.Start != null ? request.Start.Value : 0) + StartupTileOffset;

            if (!IsExtras)
            {
                // Page items are placed at request.Start onward, after the start-up tile. Unlike
                // the initial response, no track-only filtering is applied here.
                count = container.Children.Count; 
            }
            else
            {
                count = container.Children[0].Extras.Children.Count;  
            }
            int end = start + count;

            int bufferFactor = BufferCount;

            var loadedItems = start;
            for (int index = 0; (index < count); index++)
            {
                var item = !IsExtras ? container.Children[index] : container.Children[0].Extras.Children[index];

                var wrapped = _convertFunc(item, loadedItems);
                if (wrapped != null)
                {
                    wrapped.Index = loadedItems;
                    _virtualList.InsertItem(loadedItems, wrapped);
                }
                loadedItems++;
            }

            // A page that doesn't touch the loaded range replaces it. One starting before the
            // range lowers its low end, and any other page raises the high end.
            if (end < _loadedIndexLow || start > _loadedIndexHigh)
            {
                _loadedIndexLow = start;
                _loadedIndexHigh = end;
            }
            else if (start < _loadedIndexLow)
            {
                _loadedIndexLow = start;
            }
            else
            {
                _loadedIndexHigh = end;
            }

            // Items is not announced again here; filled slots notify through their own Content
            // changes.
            State = ValralioDataSourceState.Updated;
        }

        /// <summary>
        /// Slots hold the start-up tile first, so a slot index is one more than the server's.
        /// </summary>
        private int StartupTileOffset
        {
            get { return _additionalTileonStartup != null ? 1 : 0; }
        }

        /// <summary>
        /// Asks for the server's items that fill the slots from index on; the start-up tile's
        /// slot is never asked for.
        /// </summary>
        private new void RequestPage(int index, int count)
        {
            // Clips a request that starts on the tile's slot. For example, slot 0 for 10 with a
            // tile becomes slot 1 for 9, which is sent to the server as index 0 for 9.
            if (index < StartupTileOffset)
            {
                count -= StartupTileOffset - index;
                index = StartupTileOffset;
            }
            // A request that covers only the tile's slot sends nothing.
            if (count > 0)
            {
                base.RequestPage(index - StartupTileOffset, count);
            }
        }

        /// <summary>
        /// This is a seeded Fisher–Yates shuffle that swaps only Content and its placeholder flag, so
        /// each WrappedItem keeps its Index. It then moves firstItem's content to slot 0.
        /// </summary>
        public void Shuffle(WrappedItem firstItem, int seed, Action callback)
        {
            // The content is kept aside because the swaps move it out of firstItem.
            var firstItemContent = firstItem != null ? firstItem.Content : null;
            var index = _sourceItems.Count;

            Random random = new Random(seed);

            // Works down from the last slot, swapping each with a random slot below it; the same
            // seed gives the same order. Reading through the indexer creates every missing slot,
            // so all Count slots end up cached.
            while (index > 1)
            {
                index--;
                SwapItems(index, random.Next(index));
            }

            if (firstItem != null)
            {
                var cache = (_sourceItems as VirtualizedList).GetItemsList();
                // The kept content is found again by searching the cache, and one more swap brings
                // it to slot 0.
                var firstMatch = cache.Where(p => p.Value.Content == firstItemContent);
                var firstItemMatch = firstMatch.FirstOrDefault();
                var firstIndex = _sourceItems.IndexOf(firstItemMatch.Value);
                SwapItems(0, firstIndex);
            }

            callback();
        }
        private void SwapItems(int first, int second)
        {
            // Slots are read through the indexer, so a missing one is created, with a placeholder
            // if possible, before it is swapped.
            var tmp = ((WrappedItem)_sourceItems[first]).Content;
            ((WrappedItem)_sourceItems[first]).Content = ((WrappedItem)_sourceItems[second]).Content;
            ((WrappedItem)_sourceItems[second]).Content = tmp;
            var tmpPlaceholder = ((WrappedItem)_sourceItems[first]).HasPlaceholder;
            ((WrappedItem)_sourceItems[first]).HasPlaceholder = ((WrappedItem)_sourceItems[second]).HasPlaceholder;
            ((WrappedItem)_sourceItems[second]).HasPlaceholder = tmpPlaceholder;
        }

        /// <summary>
        /// The copy has no client or address of its own; it only carries the item list produced by
        /// VirtualizedList.Clone.
        /// </summary>
        public VirtualizedPlexListDataSource<T> Clone()
        {
            var clone = new VirtualizedPlexListDataSource<T>();
            var cast = (_sourceItems as VirtualizedList);
            clone.UpdateItems(cast.Clone());
            return clone;
        }
  
    }
}
