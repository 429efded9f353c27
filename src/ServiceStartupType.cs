namespace Installer.InstallTools
{
    public static class ServiceStartupType
    {
        /// <summary>
        /// Maps a service startup type to the service control utility's start= value, ignoring case.
        /// </summary>
        /// <param name="startupType">AUTO, AUTOMATIC, DELAYED, DELAYED-AUTO, MANUAL, DEMAND or DISABLED.</param>
        /// <returns>auto, delayed-auto, demand or disabled; null for any other value.</returns>
        public static string GetStartupType(string startupType)
        {
            switch (startupType?.ToUpperInvariant())
            {
                case "AUTO":
                case "AUTOMATIC":
                    return "auto";
                case "DELAYED":
                case "DELAYED-AUTO":
                    return "delayed-auto";
                case "MANUAL":
                case "DEMAND":
                    return "demand";
                case "DISABLED":
                    return "disabled";
                default:
                    return null;
            }
        }
    }
}
