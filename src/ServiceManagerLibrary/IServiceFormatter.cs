namespace Installer.InstallTools
{
    /// <summary>
    /// Formats service information to human readable formats.
    /// </summary>
    public interface IServiceFormatter
    {
        /// <summary>
        /// Called on every install, and the result is always written as the display name.
        /// </summary>
        string FormatDisplayName(ServiceInformation service);
    }
}
