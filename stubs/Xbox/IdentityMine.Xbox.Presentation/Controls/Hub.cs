// Stand-in for the app framework's Hub control (sections of tiles scrolled sideways): an empty shell, never shown.
using System.Windows.Controls;
using Microsoft.Xbox.Input;

namespace IdentityMine.Xbox.Presentation.Controls
{
    public class Hub : Control
    {
        public double ScrollPosition { get; set; }

        /// <summary>
        /// With no sections shown, focus never moves.
        /// </summary>
        public bool MoveFocusSection(FocusDirection direction)
        {
            return false;
        }
    }
}
