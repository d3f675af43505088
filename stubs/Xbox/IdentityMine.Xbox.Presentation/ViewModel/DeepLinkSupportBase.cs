// Stand-in for the app framework's deep-link base: parses launch arguments and hands them to the app.
using System;
using System.Collections.Generic;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    public abstract class DeepLinkSupportBase
    {
        protected abstract void OnBadArgs(bool isRuntimeDeeplink);

        protected abstract void OnHandleRequest(List<KeyValuePair<string, string>> values, bool isRuntimeDeeplink);

        /// <summary>
        /// Splits "key=value&amp;key=value" (values URL-unescaped) and passes the pairs on in order;
        /// a part without '=' or with an empty key makes the arguments bad.
        /// </summary>
        internal void HandleArguments(string arguments, bool isRuntimeDeeplink)
        {
            var values = new List<KeyValuePair<string, string>>();
            foreach (string part in arguments.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = part.IndexOf('=');
                if (equals <= 0)
                {
                    OnBadArgs(isRuntimeDeeplink);
                    return;
                }

                values.Add(new KeyValuePair<string, string>(
                    Uri.UnescapeDataString(part.Substring(0, equals)),
                    Uri.UnescapeDataString(part.Substring(equals + 1))));
            }

            OnHandleRequest(values, isRuntimeDeeplink);
        }
    }
}
