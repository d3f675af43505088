namespace BraviNor
{
    /// <summary>
    /// These are process-wide values shared by every request. Set them once at startup, before any
    /// request is built.
    /// </summary>
    public static class ValralioDefaultHttpHeaders
    {
        public static string XValralioClientPlatform { get; set; }
        public static string XValralioVersion { get; set; } 
        public static string XValralioClientIdentifier { get; set; } 
        public static string XValralioClientCapabilities { get; set; } 
        public static string XValralioPlatform { get; set; } 
        public static string XValralioPlatformVersion { get; set; } 
        public static string XValralioProvides { get; set; }
        public static string XValralioProduct { get; set; } 
        public static string XValralioDevice { get; set; } 
        public static string XValralioDeviceName { get; set; } 
        public static string XValralioDeviceNotificationToken { get; set; }
        public static DeviceClass DeviceClass { get; set; }

    }
}
