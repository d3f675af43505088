// Stand-in for the console's pivot header controls: empty shells, never shown.
using System.Windows.Controls;

namespace Microsoft.Xbox.Controls.Primitives
{
    public class PivotHeadersControl : Control
    {
    }

    public class PivotHeaderItem : Control
    {
    }
}
