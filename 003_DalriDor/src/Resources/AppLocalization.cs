// The app's strings by key and the culture they are read in, over the AppStrings table.
using System.Globalization;

namespace PlexResources
{
    /// <summary>
    /// Reads the app's strings by key, in the culture named by CultureName. A culture without a
    /// table of its own reads the neutral English table.
    /// </summary>
    public static class AppLocalization
    {
        private static string cultureName;

        /// <summary>
        /// The culture the strings are read in, e.g. "en-us" or "de-de"; it applies to AppStrings
        /// too. Null or empty reads the current UI culture; a name the platform does not know reads
        /// the neutral table.
        /// </summary>
        public static string CultureName
        {
            get { return cultureName; }
            set
            {
                cultureName = value;
                CultureInfo culture = null;
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        culture = CultureInfo.GetCultureInfo(value);
                    }
                    catch (CultureNotFoundException)
                    {
                        culture = CultureInfo.InvariantCulture;
                    }
                }
                AppStrings.Culture = culture;
            }
        }

        /// <summary>
        /// The text for a key of the table, or null when the key is not in it.
        /// </summary>
        public static string GetString(string key)
        {
            return AppStrings.ResourceManager.GetString(key, AppStrings.Culture);
        }
    }
}
