/*
 * Stored in metadata by name and parsed back with Enum.TryParse.
 */
namespace Installer.InstallTools
{
    public enum RegistrationType
    {
        SelfRegister,
        DotNet,
        Custom,
    }
}
