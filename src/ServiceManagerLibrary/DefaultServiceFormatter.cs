namespace Installer.InstallTools
{
    /// <summary>
    /// Formats a service's display name as its own display name, or its name where none is set.
    /// </summary>
    public class DefaultServiceFormatter : IServiceFormatter
    {
        public virtual string FormatDisplayName(ServiceInformation service)
        {
            return string.IsNullOrWhiteSpace(service.DisplayName) ? service.Name : service.DisplayName;
        }
    }
}
