// Stand-in for the Silverlight controls the code names: empty shells, never shown.
using System.Collections.Generic;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public Control()
        {
            IsEnabled = true;
        }

        public bool IsEnabled { get; set; }
    }

    public class UserControl : Control
    {
    }

    public class Button : Control
    {
    }

    public class PasswordBox : Control
    {
    }

    public class Panel : FrameworkElement
    {
        private readonly List<UIElement> _children = new List<UIElement>();

        /// <summary>
        /// A plain list in this stub: adding an element sets no parent and shows nothing, unlike
        /// Silverlight's UIElementCollection.
        /// </summary>
        public List<UIElement> Children
        {
            get { return _children; }
        }
    }

    public class Grid : Panel
    {
    }

    public enum Orientation
    {
        Vertical = 0,
        Horizontal = 1
    }
}
