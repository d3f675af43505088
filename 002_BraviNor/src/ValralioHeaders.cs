/*
 * Header-name constants sharing the X-Valralio- prefix, with a test for that prefix. The token and
 * container start/size names match the literal query parameter names that
 * ValralioMediaServerRequest appends to its URLs.
 */
namespace BraviNor
{
    public static class ValralioHeaders
    {
        public const string Prefix = "X-Valralio-";
        public const string XValralioClientCapabilities = "X-Valralio-Client-Capabilities";
        public const string XValralioClientIdentifier = "X-Valralio-Client-Identifier";
        public const string XValralioClientPlatform = "X-Valralio-Client-Platform";
        public const string XValralioDevice = "X-Valralio-Device";
        public const string XValralioDeviceName = "X-Valralio-Device-Name";
        public const string XValralioLanguage = "X-Valralio-Language";
        public const string XValralioPlatform = "X-Valralio-Platform";
        public const string XValralioPlatformVersion = "X-Valralio-Platform-Version";
        public const string XValralioProduct = "X-Valralio-Product";
        public const string XValralioProvides = "X-Valralio-Provides";
        public const string XValralioTargetClientIdentifier = "X-Valralio-Target-Client-Identifier";
        public const string XValralioVersion = "X-Valralio-Version";
        public const string XValralioDeviceNotificationToken = "X-Valralio-Device-Notification-Token";

        public const string XValralioToken = "X-Valralio-Token";
        public const string XValralioContainerSize = "X-Valralio-Container-Size";
        public const string XValralioContainerStart = "X-Valralio-Container-Start";

        /// <summary>
        /// Compares against "X-Valralio" with no trailing hyphen, using the default case-sensitive,
        /// culture-aware StartsWith. So "x-valralio-token" does not match, while any name beginning
        /// "X-Valralio" does; a null header throws.
        /// </summary>
        public static bool IsValralioHeader(string header)
        {
            return header.StartsWith("X-Valralio");
        }
    }
}
