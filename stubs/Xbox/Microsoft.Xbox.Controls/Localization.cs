// Stand-in for the console localization settings: console language English, locale United States.
using System.Globalization;

namespace Microsoft.Xbox.Controls
{
    public static class Localization
    {
        private static CultureInfo _culture = new CultureInfo("en-US");

        /// <summary>
        /// The culture the app's resources are shown in.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return _culture; }
            set { _culture = value; }
        }

        /// <summary>
        /// The console language: 1, English.
        /// </summary>
        public static int GetConsoleLanguage()
        {
            return 1;
        }

        /// <summary>
        /// The console locale: 1, the United States.
        /// </summary>
        public static int GetConsoleLocale()
        {
            return 1;
        }
    }
}
