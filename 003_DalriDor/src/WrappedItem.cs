/*
 * Provides the slot objects a virtualized list hands to the view, and the list that creates them
 * on demand. WrappedItem holds a position, its content and whether that content is a placeholder,
 * and raises change notifications so a bound view refreshes when a slot is filled. VirtualizedList
 * reports the fixed Count set by Reset and keeps only the slots created so far in a dictionary
 * keyed by index. It builds a placeholder slot whenever an uncached index is read, and several of
 * its IList members throw NotImplementedException.
 */
using IdentityMine.Xbox.Presentation.ViewModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DalriDor
{
    public class WrappedItem : ViewModelBase, IPlexSourceItem
    {
        private bool _hasPlaceholder;

        /// <summary>
        /// Content reads as a non-null object before anything is assigned.
        /// </summary>
        private object _content = new object();

        public int Index { get; set; }

        public bool HasPlaceholder
        {
            get
            {
                return _hasPlaceholder;
            }
            set
            {
                if (_hasPlaceholder != value)
                {
                    _hasPlaceholder = value;
                    NotifyPropertyChanged("HasPlaceholder");
                }
            }
        }

        public object Content
        {
            get
            {
                return _content;
            }
            internal set
            {
                // Uses reference comparison, so assigning the same object again raises no
                // notification.
                if (_content != value)
                {
                    _content = value;
                    NotifyPropertyChanged("Content");
                }
            }
        }
    }

    public class VirtualizedList : IList
    {

        /// <summary>
        /// Sparse cache of slots keyed by position; a position is absent until it is read or
        /// filled.
        /// </summary>
        private Dictionary<int, WrappedItem> _itemCache = new Dictionary<int, WrappedItem>();
        /// <summary>
        /// This is what Count reports, regardless of how many slots are cached.
        /// </summary>
        private int _totalCount;
        private Func<int, object> _placeHolderFunc;

        public VirtualizedList()
        {

        }

        /// <summary>
        /// Empties the cache and sets both Count and the placeholder function used by later reads;
        /// without it Count stays 0.
        /// </summary>
        internal void Reset(int count, Func<int, object> placeHolderFunc)
        {
            _itemCache.Clear();
            _totalCount = count;
            _placeHolderFunc = placeHolderFunc;
        }

        /// <summary>
        /// Drops every cached slot outside lowIndex up to but not including highIndex. Each dropped
        /// slot first gets placeholder content when a function is set, so a view still holding it
        /// shows a placeholder, and the next read at that index makes a fresh slot.
        /// </summary>
        internal void RemoveAllExcept(int lowIndex, int highIndex)
        {
            var keys = _itemCache.Keys.ToList();
            var count = keys.Count;
            for (int index = 0; (index < count); index++)
            {
                var key = keys[index];
                if (key < lowIndex || key >= highIndex)
                {
                    WrappedItem wrappedItem = null;
                    if (_itemCache.TryGetValue(key, out wrappedItem))
                    {
                        if (_placeHolderFunc != null)
                        {
                            wrappedItem.Content = _placeHolderFunc(key);
                            wrappedItem.HasPlaceholder = true;
                        }
                        _itemCache.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// A cached slot with real content is left unchanged, so the first loaded content stays. A
        /// placeholder slot is filled in place, so views bound to it update.
        /// </summary>
        internal void InsertItem(int index, object item)
        {
            WrappedItem wrappedItem = null;
            if (_itemCache.TryGetValue(index, out wrappedItem))
            {
                if (wrappedItem.HasPlaceholder)
                {
                    wrappedItem.Content = item;
                    wrappedItem.HasPlaceholder = false;
                }
            }
            else
            {
                _itemCache[index] = new WrappedItem { Content = item, Index = index };
            }
        }

        /// <summary>
        /// Returns the item's own Index without searching the cache.
        /// </summary>
        public int IndexOf(object item)
        {
            int index = ((IPlexSourceItem)item).Index;
            return index;
        }

        public void Insert(int index, object item)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reading always returns a slot. An uncached index gets a new slot, with placeholder
        /// content when a function is set, and caching it makes later reads return the same object.
        /// </summary>
        public object this[int index]
        {
            get
            {
                WrappedItem output = null;
                if (_itemCache.TryGetValue(index, out output))
                {
                    return output;
                }

                output = new WrappedItem();
                output.Index = index;
                if (_placeHolderFunc != null)
                {
                    output.Content = _placeHolderFunc(index);
                    output.HasPlaceholder = true;
                }
                _itemCache[index] = output;
                return output;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public int Add(object item)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            _itemCache.Clear();
        }

        public bool Contains(object item)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(object[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public int Count
        {
            get 
            { 
                return _totalCount;
            }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public void Remove(object item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Enumerates the cache's key/value pairs, in dictionary order and only for slots created
        /// so far.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _itemCache.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can keep it while the cache changes.
        /// </summary>
        public List<KeyValuePair<int, WrappedItem>> GetItemsList()
        {
            return this._itemCache.ToList(); 
        }

        /// <summary>
        /// The clone keeps the same Count and placeholder function. Cached contents are inserted in
        /// enumeration order into slots 0, 1, 2 and so on, not at their original keys.
        /// </summary>
        public VirtualizedList Clone()
        {
            VirtualizedList clone = new VirtualizedList();
            clone.Reset(this._totalCount, _placeHolderFunc);

            var index = 0;
            foreach (var item in this._itemCache)
            {
                clone.InsertItem(index, item.Value.Content); 
                index++;
            }

            return clone;
        }

        public bool IsFixedSize
        {
            get
            {
                return true;
            }
        }

        public void CopyTo(Array array, int index)
        {
            throw new NotImplementedException();
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return this; }
        }

    }
}
