// Stand-in for the Silverlight Visibility enumeration (Hidden is the WPF member the code also uses).
namespace System.Windows
{
    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1,
        Hidden = 2
    }
}
