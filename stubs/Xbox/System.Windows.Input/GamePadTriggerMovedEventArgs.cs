// Stand-in for the console's game pad trigger event data.
using System;

namespace System.Windows.Input
{
    public enum GamePadSide
    {
        Left,
        Right
    }

    public class GamePadTriggerMovedEventArgs : EventArgs
    {
        public GamePadTriggerMovedEventArgs(GamePadSide side)
        {
            Side = side;
        }

        public GamePadSide Side { get; private set; }
    }
}
