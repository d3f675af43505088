/*
 * Static, settable values shared by the whole process, one per client header plus a device class;
 * nothing here assigns them, so each string reads null and DeviceClass its enum's default until
 * other code sets it.
 */
namespace BraviNor
{
    public static class PlexDefaultHttpHeaders
    {
        public static string XPlexClientPlatform { get; set; }
        public static string XPlexVersion { get; set; } 
        public static string XPlexClientIdentifier { get; set; } 
        public static string XPlexClientCapabilities { get; set; } 
        public static string XPlexPlatform { get; set; } 
        public static string XPlexPlatformVersion { get; set; } 
        public static string XPlexProvides { get; set; }
        public static string XPlexProduct { get; set; } 
        public static string XPlexDevice { get; set; } 
        public static string XPlexDeviceName { get; set; } 
        public static string XPlexDeviceNotificationToken { get; set; }
        public static DeviceClass DeviceClass { get; set; }

    }
}
