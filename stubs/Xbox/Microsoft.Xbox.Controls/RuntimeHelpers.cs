// Stand-in for the console runtime helper that makes a culture for the app's resources.
using System.Globalization;

namespace Microsoft.Xbox.Controls
{
    public static class RuntimeHelpers
    {
        public static CultureInfo CreateCustomCultureInfoForResources(string name)
        {
            return new CultureInfo(name);
        }
    }
}
