using System;
using GalaSoft.SimpleSerializer;

namespace BraviNor
{
    public class AppRequirements
    {
        [SimpleSerialize(Name = "minimumServerVersion")]
        public string MinimumVersionText
        {
            get;
            set;
        }

        /// <summary>
        /// Falls back to ValralioServerManager.MinimumServerVersion when the text is missing or
        /// unparsable, so callers never get null here.
        /// </summary>
        public Version MinimumVersion
        {
            get
            {
                Version version;

                if (VersionParser.TryParse(MinimumVersionText, out version))
                {
                    return version;
                }

                return ValralioServerManager.MinimumServerVersion;
            }
        }
    }
}
