// Stand-in for the Silverlight element base classes: empty shells with a size and a data context.
namespace System.Windows
{
    public class DependencyObject
    {
    }

    public class UIElement : DependencyObject
    {
        public Size RenderSize { get; internal set; }
    }

    public class FrameworkElement : UIElement
    {
        public object DataContext { get; set; }

        public double ActualWidth
        {
            get { return RenderSize.Width; }
        }

        public double ActualHeight
        {
            get { return RenderSize.Height; }
        }
    }
}
