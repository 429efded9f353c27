using System;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// A service as handled by the installer and persisted by ServiceInformationStore. Dependencies
    /// mix service names with numeric installer ids. RegistrationIndex is read as -1 when not
    /// stored, and only positive indexes affect ordering.
    /// </summary>
    public class ServiceInformation
    {
        /// <summary>
        /// Create with required information.
        /// </summary>
        /// <param name="serviceName">Unique identifier of the service.</param>
        /// <param name="executable">Path to the service executable.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public ServiceInformation(string serviceName, string executable)
        {
            // Both required values reject whitespace-only input. Whether the executable exists is
            // checked only at install.
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            if (string.IsNullOrWhiteSpace(executable))
            {
                throw new ArgumentNullException(nameof(executable));
            }

            Name = serviceName;
            Executable = executable;
        }

        /// <summary>
        /// Unique name/identifier of the service.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Fully qualified path to the executable that makes up the service.
        /// </summary>
        public string Executable { get; }

        /// <summary>
        /// User friendly name for the service.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Friendly description of the service.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Array of services that this service depends on, that must be running before
        /// this service can run.
        /// </summary>
        public string[] Dependencies { get; set; }

        /// <summary>
        /// Startup type for this service.
        /// </summary>
        public string StartupType { get; set; }

        /// <summary>
        /// Command to use to register this service.
        /// </summary>
        public string RegisterCommand { get; set; }

        /// <summary>
        /// Command to use to unregister this service.
        /// </summary>
        public string UnregisterCommand { get; set; }

        /// <summary>
        /// Type of registration technique used for this service.
        /// </summary>
        public RegistrationType RegistrationType { get; set; }

        /// <summary>
        /// Registration command options.
        /// </summary>
        public string RegisterCommandOptions { get; set; }

        /// <summary>
        /// Requested restart delay after service failure.
        /// </summary>
        public int RestartSeconds { get; set; }

        /// <summary>
        /// The registration order index key.
        /// </summary>
        public int RegistrationIndex { get; set; }

        /// <summary>
        /// Used in log messages. Only the name, registration type and startup type are included.
        /// </summary>
        public override string ToString()
        {
            return $"[SERVICE {Name} ({RegistrationType}) Startup:{StartupType}]";
        }
    }
}
