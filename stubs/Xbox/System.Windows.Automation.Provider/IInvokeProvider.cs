// Stand-in for the Silverlight automation invoke pattern.
namespace System.Windows.Automation.Provider
{
    public interface IInvokeProvider
    {
        void Invoke();
    }
}
