// Stand-in for the Silverlight FocusManager: nothing is ever focused.
namespace System.Windows.Input
{
    public static class FocusManager
    {
        public static object GetFocusedElement()
        {
            return null;
        }
    }
}
