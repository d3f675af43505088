// Stand-in for the console's game pad focus direction.
namespace Microsoft.Xbox.Input
{
    public enum FocusDirection
    {
        Up,
        Down,
        Left,
        Right
    }
}
