// Stand-in for the console's rune (on-screen letter picker) controls: empty shells, never shown.
using System.Windows.Controls;

namespace Microsoft.Xbox.Controls
{
    public class Rune : Control
    {
    }

    public class RuneTile : Control
    {
    }
}
