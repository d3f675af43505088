// Stand-in for the app framework's ITileGridItemContent: one tile of a tile grid.
using System;
using System.Windows.Input;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    public interface ITileGridItemContent
    {
        string Title { get; }

        Uri ImageUri { get; }

        ICommand ActionCommand { get; }
    }
}
