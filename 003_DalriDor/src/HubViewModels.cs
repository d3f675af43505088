/*
 * View models for hub sections and hero tile layouts. HubSectionViewModel pairs a header with
 * content of any type. The HeroTile classes hold layout sizes as change-notifying properties, and
 * HeroTileContent adds a fixed item collection. ValralioHeroTileContent instead gets its items
 * from a ValralioListDataSource built from a client, an address and an item converter. When that
 * source reports Updated, it may cut the list down and add a "more" tile, then notifies
 * ContentTitle and ResultContainer.
 */
using System;
using IdentityMine.Xbox.Presentation.ViewModel;
using BraviNor;
using DalriDor.Tiles;
using IdentityMine.Xbox.Presentation.ViewModel.Interfaces;
using System.Collections.ObjectModel;

namespace DalriDor
{
    public class HubSectionViewModel : ViewModelBase
    {
        private string _header;
        private object _content;

        /// <summary>
        /// Id and SectionMoreNumber are plain auto-properties that raise no change notification.
        /// </summary>
        public string Id { get; set; }
        public int SectionMoreNumber { get; set; }

        public string Header
        {
            get { return _header; }
            set
            {
                // Notifies only on a real change, so setting the same header again raises nothing.
                if (_header != value)
                {
                    _header = value;
                    NotifyPropertyChanged("Header");
                }
            }
        }

        /// <summary>
        /// Like Header, changing Content raises a property change, so a refreshed row is shown.
        /// </summary>
        public object Content
        {
            get { return _content; }
            set
            {
                // For object, != compares references. A different instance with equal content
                // still raises a notification; the same instance does not.
                if (_content != value)
                {
                    _content = value;
                    NotifyPropertyChanged("Content");
                }
            }
        }
    }

    public class HeroTileContentBase : ViewModelBase
    {
        private int _tileRows;

        private int _heroTileRowSpan;
        private int _heroTileColumnSpan;
        private int _tileWidth;
        /// <summary>
        /// All four layout sizes follow the same compare, store and notify pattern.
        /// </summary>
        public int TileRows
        {
            get { return _tileRows; }
            set
            {
                if (_tileRows != value)
                {
                    _tileRows = value;
                    NotifyPropertyChanged("TileRows");
                }
            }
        }
        public int HeroTileRowSpan
        {
            get { return _heroTileRowSpan; }
            set
            {
                if (_heroTileRowSpan != value)
                {
                    _heroTileRowSpan = value;
                    NotifyPropertyChanged("HeroTileRowSpan");
                }
            }
        }
        public int HeroTileColumnSpan
        {
            get { return _heroTileColumnSpan; }
            set
            {
                if (_heroTileColumnSpan != value)
                {
                    _heroTileColumnSpan = value;
                    NotifyPropertyChanged("HeroTileColumnSpan");
                }
            }
        }
        public int TileWidth
        {
            get { return _tileWidth; }
            set
            {
                if (_tileWidth != value)
                {
                    _tileWidth = value;
                    NotifyPropertyChanged("TileWidth");
                }
            }
        }
    }

    public class HeroTileContent : HeroTileContentBase
    {
        public HeroTileContent()
        {
            this.Items = new ObservableCollection<ActionContent>();
        }

        /// <summary>
        /// The collection instance is fixed at construction, so bindings see changes through
        /// collection-change events rather than property changes.
        /// </summary>
        public ObservableCollection<ActionContent> Items { get; private set; }
    }

    public class HeroTileHDContent : HeroTileContent
    {
        public HeroTileHDContent()
        {
        }
    }
    public class HeroTileHDAlbumContent : HeroTileContent
    {
        /// <summary>
        /// The grid width and height raise no change notification, unlike the base class sizes.
        /// </summary>
        public int HeroTileGridWidth
        {
            get;
            set;
        }

        public int HeroTileGridHeight
        {
            get;
            set;
        }
    }

    public class ValralioHeroTileContent : HeroTileContentBase
    {
        /// <summary>
        /// Stays 0 with the three-argument constructor, which also attaches no StateChanged
        /// handler. Such tiles are never cut down and get no "more" tile.
        /// </summary>
        private int? _initialItemsCount = 0;
        public ValralioHeroTileContent(PlexClient client, string address, Func<PlexItem, int, ValralioItemActionContent> convertFunc)
        {
            this.Source = new ValralioListDataSource<ValralioItemActionContent>(client, address, (item, index) => convertFunc(item, index));
        }

        public ValralioHeroTileContent(PlexClient client, string address, Func<PlexItem, int, ValralioItemActionContent> convertFunc, int? initialItemsCount)
        {
            this._initialItemsCount = initialItemsCount;
            this.Source = new ValralioListDataSource<ValralioItemActionContent>(client, address, (item, index) => convertFunc(item, index), initialItemsCount);
            // Only this constructor subscribes to the source's state changes.
            this.Source.StateChanged += new EventHandler(Items_StateChanged);
        }

        void Items_StateChanged(object sender, EventArgs e)
        {
            // Trimming happens only when MoreText is non-empty and the count is positive. Items
            // are removed from the end until fewer than the count remain, then the "more" tile is
            // added. With a count of 5, 7 items become 4 plus More, and 5 items also become 4 plus
            // More. 4 items stay as they are, with no More tile.
            if (this.Source.State == ValralioDataSourceState.Updated)
            {
                if (!string.IsNullOrEmpty(this.MoreText))
                {
                    if (_initialItemsCount > 0 && _initialItemsCount != null)
                    {
                        if (this.Source.Items.Count >= _initialItemsCount)
                        {
                            while (this.Source.Items.Count >= _initialItemsCount)
                            {
                                this.Source.Items.RemoveAt(this.Source.Items.Count - 1);
                            }

                            this.Source.Items.Add(new ValralioItemActionContent()
                            {
                                Title = MoreText,
                                ShortTitle = MoreText,
                                VuiText = MoreVUIText,
                                Action = MoreAction
                            });
                        }
                    }
                }
                // Both notifications are raised on every Updated state, whether or not the list
                // was cut down.
                NotifyPropertyChanged("ContentTitle");
                NotifyPropertyChanged("ResultContainer");
            }
        }

        /// <summary>
        /// Address, ContentTitle and ResultContainer read straight through to Source, with no
        /// cached copy.
        /// </summary>
        public string Address
        {
            get
            {
                return Source.Address;
            }
        }

        public ValralioListDataSource<ValralioItemActionContent> Source
        {
            get;
            private set;
        }

        public string ContentTitle
        {
            get
            {
                return Source.ContentTitle;
            }
        }

        public ValralioContainer ResultContainer
        {
            get
            {
                return Source.ResultContainer;
            }
        }

        /// <summary>
        /// Read when the source reports Updated, so it must be set before then to have any effect;
        /// leaving it empty turns trimming off.
        /// </summary>
        public string MoreText
        {
            get;
            set;
        }

        public string MoreVUIText
        {
            get;
            set;
        }

        public Action MoreAction
        {
            get;
            set;
        }
    }


    public class ValralioHeroTileHDContent : ValralioHeroTileContent
    {
        public ValralioHeroTileHDContent(PlexClient client, string address, Func<PlexItem, int, ValralioItemActionContent> convertFunc)
            : base(client, address, convertFunc)
        { }

        public ValralioHeroTileHDContent(PlexClient client, string address, Func<PlexItem, int, ValralioItemActionContent> convertFunc, int? initialItemsCount)
            : base(client, address, convertFunc, initialItemsCount)
        { } 
    }
}
