/*
 * Registers the service by running the service control utility's create command with a binPath
 * made of the quoted executable and any register options. Before the base class saves the
 * metadata, it stores a delete command for the same name as the unregister command.
 */
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    public class DotNetServiceHandler : ServiceHandlerBase
    {
        public DotNetServiceHandler(ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter)
            : base(information, store, formatter)
        {
        }

        protected override void PerformRegistration()
        {
            // Without options the path is only the quoted executable; with "-opt" it becomes
            // "\"<executable>\" -opt", which the install test reads back as the ImagePath. The
            // options are trimmed first, so stray spaces add nothing.
            var binPath = string.IsNullOrWhiteSpace(Service.RegisterCommandOptions)
                ? $"\"{Service.Executable}\""
                : $"\"{Service.Executable}\" {Service.RegisterCommandOptions.Trim()}";
            RunRegistrationCommand(ServiceControlUtility, $"create {Service.Name} binPath= \"{EscapeQuotedArgument(binPath)}\"");
        }

        protected override void SetServiceMetadata()
        {
            // Stored resolved, as uninstalling may start it without expanding it.
            Service.UnregisterCommand = $"\"{WinUtilities.ResolveCommand(ServiceControlUtility)}\" delete {Service.Name}";

            base.SetServiceMetadata();
        }
    }
}
