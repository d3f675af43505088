// Stand-in for the console's game pad focus helpers: nothing is focused, so focus never moves.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Xbox.Input
{
    /// <summary>
    /// A focus scope; no element belongs to one and no move succeeds.
    /// </summary>
    public sealed class GamePadFocusHelper
    {
        private GamePadFocusHelper()
        {
        }

        public DependencyObject ScopeRoot { get; private set; }

        public static string GetFocusScope(DependencyObject element)
        {
            return null;
        }

        public static GamePadFocusHelper GetFocusHelper(string focusScope)
        {
            return new GamePadFocusHelper();
        }

        public static bool MoveFocus(DependencyObject scopeRoot, FocusDirection direction)
        {
            return false;
        }

        public static bool MoveFocusWithinControls(DependencyObject container, List<Control> controls, FocusDirection direction)
        {
            return false;
        }
    }

    public static class GridFocusHelper
    {
        public static bool GetIsFocusTarget(DependencyObject element)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs controller work at once: there is no input in progress to wait for.
    /// </summary>
    public static class ControllerSafeExecutionContext
    {
        public static void ExecuteIfSafe(Action action)
        {
            action();
        }
    }
}
