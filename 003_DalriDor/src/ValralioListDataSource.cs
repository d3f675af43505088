/*
 * Keeps a growing window of converted items from a container address fetched through PlexClient. A
 * constructor starts the first load. The initial response fills Items from position 0 and records
 * the loaded range. Later changes to CurrentIndex request buffer-sized pages just below or above
 * that range. Page responses insert earlier items at the front or append later ones, then move
 * LoadedIndexLow or LoadedIndexHigh, and each change of State raises StateChanged so listeners can
 * follow Updating, Updated and Error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BraviNor;
using IdentityMine.Xbox.ServiceAccess;


namespace DalriDor
{
    public class ValralioListDataSource<T> : IdentityMine.Xbox.Presentation.ViewModel.ViewModelBase where T : IPlexSourceItem
    {
        /// <summary>
        /// Raised only from the State setter, and only when the state actually changes.
        /// </summary>
        public event EventHandler StateChanged;

        public bool IncludeRelated { get; set; }

        private ValralioDataSourceState _state;
        public ValralioDataSourceState State
        {
            get { return _state; }
            protected set
            {
                // Assigning the state it already has raises nothing.
                if (_state != value)
                {
                    _state = value;

                    EventHandler handler = StateChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public string Address { get { return _address; } }
        public ValralioContainer ResultContainer { get; set; }
        public string ContentTitle { get; set; }
        public int TotalCount { get; protected set; }
        public string UniqueIdentity { get; set; }
        public int BufferCount { get; set; }
        public int ItemsInView { get; set; }
        public int LoadedIndexLow { get { return _loadedIndexLow; } }
        public int LoadedIndexHigh { get { return _loadedIndexHigh; } }
        protected int _currentIndex;

        public int CurrentIndex
        {
            get { return _currentIndex; }
            set
            {
                // Besides real changes, assigning 0 while the index is already 0 also reruns
                // OnCurrentIndexChanged, so setting 0 always rechecks the loaded range.
                if (_currentIndex != value || (_currentIndex == 0 && value == 0))
                {
                    _currentIndex = value;
                    OnCurrentIndexChanged();
                }
            }
        }

        public ValralioListDataSource() { }

        /// <summary>
        /// Stores the inputs, sets BufferCount to 20 and starts the first load immediately. A null
        /// initialItemsCount fetches the whole container in one request.
        /// </summary>
        public ValralioListDataSource(PlexClient client, string address, Func<PlexItem, int, T> convertFunc, int? initialItemsCount, bool _includeRelated = false)
        {
            _client = client;
            _address = address;
            _convertFunc = convertFunc;
            IncludeRelated=_includeRelated;
             _initialItemsCount = initialItemsCount;
            BufferCount = 20;
            
             Initialize();
        }

        /// <summary>
        /// Loads the whole list in one request (no initial count).
        /// </summary>
        public ValralioListDataSource(PlexClient client, string address, Func<PlexItem, int, T> convertFunc)
            : this(client, address, convertFunc, null)
        {
        }

        /// <summary>
        /// Skips conversion. The callback receives the raw children on success or an empty list on
        /// error, and BufferCount stays 0.
        /// </summary>
        public ValralioListDataSource(PlexClient client, string address, Action<List<PlexItem>, ValralioListDataSource<T>> callback)
        {
            _client = client;
            _callback = callback;
            _address = address;
            InitializeWithNoConvert();
        }

        private PlexClient _client;
        private string _address;

        protected int? _initialItemsCount;
        private Action<List<PlexItem>, ValralioListDataSource<T>> _callback;

        /// <summary>
        /// After OnInitialize this is an ObservableCollection&lt;T&gt; unless UpdateItems has
        /// replaced it. Page responses insert into and append to whichever list is held here.
        /// </summary>
        protected IList _sourceItems;
        public IList Items { get { return _sourceItems; } }


        /// <summary>
        /// The loaded range is [_loadedIndexLow, _loadedIndexHigh), counted in server positions,
        /// with the high bound exclusive.
        /// </summary>
        protected int _loadedIndexLow;
        protected int _loadedIndexHigh;
        /// <summary>
        /// Index and count of the pending page request. RequestPage compares against them to drop
        /// repeats.
        /// </summary>
        protected int _previousRequestIndex;
        protected int _previousRequestCount;
        protected IRequestItem _previousRequest;
        protected Func<PlexItem, int, T> _convertFunc;

        protected void RequestPage(int index, int count)
        {
            // Asking again for the same page that is already pending does nothing. Otherwise the
            // pending request is cancelled before the new one starts.
            if (_previousRequestIndex == index && _previousRequestCount == count)
            {
                return;
            }
            if (_previousRequest != null)
            {
                _previousRequest.Cancel();
            }
            _previousRequestIndex = index;
            _previousRequestCount = count;
            State = ValralioDataSourceState.Updating;

            _previousRequest = _client.GetContainerAsync(_address, index, count, OnPageResponse, false, false);
        }

        /// <summary>
        /// Switches to a new address and fetches it with no start or count. The page response then
        /// treats the request as starting at index 0.
        /// </summary>
        protected void RequestPage(string address)
        {
            if (_previousRequest != null)
            {
                _previousRequest.Cancel();
            }

            _address = address;
            State = ValralioDataSourceState.Updating;
            _previousRequest = _client.GetContainerAsync(_address,  OnPageResponse, false, false);
        }





        private void InitializeWithNoConvert()
        {
            OnInitialize();
            State = ValralioDataSourceState.Updating;
            // Passes true as the third argument, like Initialize does, whereas page requests pass
            // false.
            _client.GetContainerAsync(_address, OnInitialResponseWithNoConvert, true, false);
        }

       

        private void OnInitialResponseWithNoConvert(IRequestBase request, ValralioMediaServerResult result)
        {
            if (result.IsSuccessful)
            {
               

                    ValralioContainer container = result.Container;
                    ResultContainer = container;

                    ContentTitle = container.Get("title");
                    TotalCount = container.Get<int>("totalSize");



                    State = ValralioDataSourceState.Updated;
                    _callback(container.Children, this);
            }
            else
            {
                State = ValralioDataSourceState.Error;
                _callback(new List<PlexItem>(), this);
            }
            
        }

        private void Initialize()
        {
            OnInitialize();

            State = ValralioDataSourceState.Updating;
            if (_initialItemsCount != null)
            {
                // Starts at _currentIndex, which is still 0 unless a subclass changed it in
                // OnInitialize.
                _client.GetContainerAsync(_address, _currentIndex, (int)_initialItemsCount, OnInitialResponse, true,IncludeRelated);
            }
            else
            {
                _client.GetContainerAsync(_address, OnInitialResponse, true,IncludeRelated);
            }

        }


        /// <summary>
        /// Does nothing while TotalCount is 0. Example with BufferCount 20 and ItemsInView 10: if
        /// low is 30 and current is 25, it requests (10, 20); if high is 40, current is 30 and
        /// TotalCount is 100, then 30+10 &gt;= 40, so it requests (40, 20).
        /// </summary>
        protected virtual void OnCurrentIndexChanged()
        {
            if (TotalCount > 0)
            {
                int bufferSize = BufferCount;

                if (_currentIndex < _loadedIndexLow && _loadedIndexLow > 0)
                {
                    RequestPage(Math.Max(_loadedIndexLow - bufferSize, 0), bufferSize);
                }
                else if (_currentIndex + ItemsInView >= _loadedIndexHigh && _loadedIndexHigh < TotalCount)
                {
                    RequestPage(_loadedIndexHigh, bufferSize);
                }
                else if (_previousRequest != null)
                {
                    // When the view sits inside the loaded range, any pending page is cancelled
                    // and the repeat check is cleared so the same page can be requested later.
                    _previousRequest.Cancel();
                    _previousRequestIndex = 0;
                    _previousRequestCount = 0;
                }
            }
        }

        protected virtual  void OnInitialize()
        {
            _sourceItems = new ObservableCollection<T>();
        }

        /// <summary>
        /// With removePaging set, TotalCount is clamped to the initial count. For example, a
        /// totalSize of 500 with initial count 50 becomes 50, which stops OnCurrentIndexChanged
        /// from paging past the first load.
        /// </summary>
        protected virtual void OnInitialResponse(ValralioMediaServerResult result,bool _removePaging=false)
        {
            ValralioContainer container = result.Container;
            ResultContainer = container;

            ContentTitle = container.Get("title");
            TotalCount = container.Get<int>("totalSize");

            if (_initialItemsCount != null)
            {
                if(_removePaging&&TotalCount>(int)_initialItemsCount && _initialItemsCount!=null)
                    TotalCount = (int)_initialItemsCount;
            }


            // Position advances for every child, including those the converter drops by returning
            // null. So _loadedIndexHigh stays in server positions even when Items holds fewer
            // entries.
            int position = 0;
            foreach (PlexItem item in container.Children)
            {
                T ourItem = _convertFunc(item, position);
                if (ourItem != null)
                {
                    ourItem.Index = position;
                    _sourceItems.Add(ourItem);
                }
                position++;
            }

            _loadedIndexLow = 0;
            _loadedIndexHigh = position;
            State = ValralioDataSourceState.Updated;

        }

        private void OnInitialResponse(IRequestBase request, ValralioMediaServerResult result)
        {
            if (result.IsSuccessful)
            {
                // A fragment path containing "extra.sort=random" selects the clamped variant of
                // the initial response.
                if((request as ValralioMediaServerRequest).FragmentPath.Contains("extra.sort=random")){
                    OnInitialResponse(result,true);
                }else{
                    OnInitialResponse(result, false);
                }
            }
            else
            {
                State = ValralioDataSourceState.Error;
            }
        }

        protected virtual void OnPageResponse(ValralioMediaServerRequest request, ValralioMediaServerResult result)
        {
            ValralioContainer container = result.Container;

            // Example: a request starting at 40 that returns 20 children yields receivedIndexHigh
            // 60. A request without Start counts from 0.
            int requestedIndex = request.Start != null ? request.Start.Value : 0;
            int numberOfReturnedItems = container.Children.Count;
            int receivedIndexHigh = requestedIndex + numberOfReturnedItems;

            // A page that starts before LoadedIndexLow is the upward fetch. Only entries below
            // LoadedIndexLow are kept, which skips the overlap left by the clamped start.
            if (requestedIndex < _loadedIndexLow)
            {
                // Example: low is 5 and the request is clamped to (0, 20). Positions 0 to 4 are
                // kept, 5 to 19 are skipped, and low becomes 0.
                int adjustedReceivedIndex = requestedIndex;
                int counter = 0;
                for (int index = 0; index < numberOfReturnedItems; index++)
                {
                    if (adjustedReceivedIndex < _loadedIndexLow)
                    {
                        T ourItem = _convertFunc(container.Children[index], adjustedReceivedIndex);
                        if (ourItem != null)
                        {
                            ourItem.Index = adjustedReceivedIndex;
                            // Inserting at a rising counter keeps the fetched items in server
                            // order ahead of the existing ones.
                            _sourceItems.Insert(counter, ourItem);
                            counter++;
                        }
                    }
                    adjustedReceivedIndex++;
                }
                _loadedIndexLow = requestedIndex;
            }
            else
            {
                int adjustedReceivedIndex = requestedIndex;
                for (int index = 0; index < numberOfReturnedItems; index++)
                {
                    // Only positions at or past the current high bound are appended, so overlap
                    // with already loaded items is skipped.
                    if (adjustedReceivedIndex >= _loadedIndexHigh)
                    {
                        T ourItem = _convertFunc(container.Children[index], adjustedReceivedIndex);
                        if (ourItem != null)
                        {
                            ourItem.Index = adjustedReceivedIndex;
                            _sourceItems.Add(ourItem);
                        }
                    }
                    adjustedReceivedIndex++;
                }
                // The high bound moves to the end of what the server returned, even if the
                // converter rejected some of those items.
                _loadedIndexHigh = receivedIndexHigh;
            }
            State = ValralioDataSourceState.Updated;
        }

        private void OnPageResponse(IRequestBase request, ValralioMediaServerResult result)
        {
            // Clearing this before handling lets a later RequestPage for the same index and count
            // go through.
            _previousRequest = null;
            _previousRequestIndex = 0;
            _previousRequestCount = 0;
            if (result.IsSuccessful)
            {
                ValralioMediaServerRequest valralioRequest = (ValralioMediaServerRequest)request;

                OnPageResponse(valralioRequest, result);
            }
            else
            {
                State = ValralioDataSourceState.Error;
            }
        }

       


        /// <summary>
        /// Replaces the list reference only. Loaded bounds and TotalCount are left as they are, and
        /// later pages are inserted into the new list.
        /// </summary>
        public void UpdateItems(IList sourceItems)
        {
            _sourceItems = sourceItems;
        }
    }
}
