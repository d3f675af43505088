// Stand-in for the Silverlight automation peers: shells over controls that are never shown.
using System.Collections.Generic;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace System.Windows.Automation.Peers
{
    public class AutomationPeer
    {
        /// <summary>
        /// The shell elements have no children.
        /// </summary>
        public List<AutomationPeer> GetChildren()
        {
            return new List<AutomationPeer>();
        }
    }

    public class FrameworkElementAutomationPeer : AutomationPeer
    {
        public FrameworkElementAutomationPeer(FrameworkElement owner)
        {
        }
    }

    public class ButtonAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        public ButtonAutomationPeer(Button owner)
            : base(owner)
        {
        }

        /// <summary>
        /// The shell button has no click to raise.
        /// </summary>
        public void Invoke()
        {
        }
    }
}
