/*
 * Declares small data types for the list page: a letter paired with a size, event arguments
 * carrying a target index, and a family of placeholder content classes. The eight placeholder
 * subtypes add no members to PlaceholderTileContent, so they differ from each other only by their
 * type.
 */
using System;
using Databinding;
using System.Windows;

using System.Windows.Controls;

using DalriDor.Controls;
using BraviNor.Collections;
using DalriDor.Tiles;
using DalriDor.Collections;
using MediaPortal.Plugins.Xbox;
using System.Xml.Serialization;

namespace DalriDor.Pages
{
    public class LetterJumpItem
    {
        public string Letter { get; set; }

        public int Size { get; set; }
    }

    public class JumpToEventArgs : EventArgs
    {
        public int JumpToIndex { get; set; }
    }

    public class PlaceholderTileContent : ValralioItemActionContent
    {
        /// <summary>
        /// This constructor does no setup of its own, so construction does only what the base class
        /// does.
        /// </summary>
        public PlaceholderTileContent()
        {
        }
    }

    /// <summary>
    /// An instance of any of these subtypes is also a PlaceholderTileContent, so a check against
    /// the parent type matches all of them.
    /// </summary>
    public class PlaceholderPosterTileContent : PlaceholderTileContent
    {
    }

    public class PlaceholderHDTileContent : PlaceholderTileContent
    {
    }

    public class PlaceholderSmallPosterTileContent : PlaceholderTileContent
    {
    }

    public class PlaceholderFriendsSquareTileContent : PlaceholderTileContent
    {
    }

    public class PlaceholderOptionsSquareTileContent : PlaceholderTileContent
    {
    }

    public class PlaceholderSquareTileContent : PlaceholderTileContent
    {
    }

    public class PlaceholderSmallSquareTileContent : PlaceholderTileContent
    {
    }

    public class PlaceholderTrackCardTileContent : PlaceholderTileContent
    {
    }

    /// <summary>
    /// This class derives straight from the base rather than from PlaceholderTileContent, so a
    /// check against the placeholder type does not match it.
    /// </summary>
    public class PlaylistsItemActionContent : ValralioItemActionContent
    {
    }
}
