using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Base for handlers that register a service with the OS and keep its metadata in
    /// ServiceInformationStore. Subclasses supply the registration. Most configuration runs through
    /// sc.exe with argument strings built here.
    /// </summary>
    public abstract class ServiceHandlerBase : IServiceHandler
    {
        /// <summary>
        /// The controller and the utilities are static and shared by every handler instance.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "Too risky to change at this point in time.")]
        protected static readonly NTServiceController ServiceController = new NTServiceController();
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "Too risky to change at this point in time.")]
        protected static readonly WinUtilities Utilities = new WinUtilities();
        protected const string ServiceControlUtility = @"%systemroot%\system32\sc.exe";

        /// <summary>
        /// Information about the underlying service.
        /// </summary>
        public ServiceInformation Service { get; }

        /// <summary>
        /// Service information store.
        /// </summary>
        protected ServiceInformationStore Store { get; }

        /// <summary>
        /// Formats service properties to human readable format.
        /// </summary>
        protected IServiceFormatter Formatter { get; }

        protected ServiceHandlerBase(ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter)
        {
            if(information == null)
            {
                throw new ArgumentNullException(nameof(information));
            }

            if(store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            Service = information;
            Store = store;
            // A null formatter is replaced with DefaultServiceFormatter, so Formatter is never
            // null.
            Formatter = formatter ?? new DefaultServiceFormatter();
        }

        /// <summary>
        /// Registers and sets up the service, and updates metadata in the store.
        /// If the service is already registered, the metadata is updated regardless.
        /// </summary>
        public void Install()
        {
            // Validation runs first, so a missing executable fails before anything changes on the
            // OS or in the store.
            ValidateServiceInformation(Service);

            // Order matters: the service must exist before the sc.exe config, failure and
            // description calls can target it. Metadata is written last, so an exception in any
            // earlier step leaves the store without the entry.
            RegisterService();
            SetDependencies();
            SetRestart();
            SetDisplayName();
            SetDescription();
            SetServiceMetadata();
        }

        /// <summary>
        /// Un-registers the service and deletes any metadata about this service from
        /// the store.
        /// </summary>
        public void Uninstall()
        {
            // Unregistration runs first. If it throws, the metadata stays, and a later uninstall
            // can still find the unregister command.
            UnregisterService();
            RemoveServiceMetadata();
        }

        /// <summary>
        /// Registers the service with the OS, if it is not already registered. Does nothing
        /// if the service is registered.
        /// </summary>
        protected void RegisterService()
        {
            // An existing registration is kept as it is. Install still runs the configuration
            // steps against it.
            if (Exists())
            {
                return;
            }

            PerformRegistration();
        }

        /// <summary>
        /// Performs the actual service registration.
        /// </summary>
        protected abstract void PerformRegistration();

        /// <summary>
        /// Runs the command to register associated with service registration technique.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <exception cref="InvalidOperationException"></exception>
        protected virtual void RunRegistrationCommand(string command, string args)
        {
            if (!RunExecutable(command, args, 1))
            {
                throw new InvalidOperationException($"Could not register service {Service.Name}.");
            }
        }

        /// <summary>
        /// Removes the service from the OS by running the service's unregister command.
        /// </summary>
        protected void UnregisterService()
        {
            // Uninstall requires UnregisterCommand. Without one it throws before touching the OS
            // or the store.
            if (string.IsNullOrWhiteSpace(Service.UnregisterCommand))
            {
                throw new InvalidOperationException($"Missing unregister command for service {Service.Name}.");
            }

            // Item1 is run as the executable and Item2 as its arguments.
            var parsedCommand = ServiceController.ParseServiceCommand(Service.UnregisterCommand);
            if (!RunExecutable(parsedCommand.Item1, parsedCommand.Item2, 1))
            {
                throw new InvalidOperationException($"Could not unregister service {Service.Name}.");
            }
        }

        /// <summary>
        /// Sets and stores additional service metadata.
        /// </summary>
        protected virtual void SetServiceMetadata()
        {
            Store.UpdateServiceInformation(Service);
        }

        /// <summary>
        /// Removes and unstores additional service metadata.
        /// </summary>
        protected virtual void RemoveServiceMetadata()
        {
            Store.RemoveServiceInformation(Service.Name);
        }

        /// <summary>
        /// Starts the service and performs actions according to the the service metadata.
        /// Will return after the timeout has expired, even if the service did not enter the
        /// target status.
        /// </summary>
        public void Start(int timeoutSeconds)
        {
            // A non-empty result is the controller's error text. Null or empty means the call
            // succeeded.
            var result = ServiceController.StartServiceWithTimeout(Service.Name, timeoutSeconds);

            if (!string.IsNullOrEmpty(result))
            {
                throw new InvalidOperationException($"Service {Service.Name}: {result}");
            }
        }

        /// <summary>
        /// Stops the service. Will return after the timeout has expired, even if the service
        /// did not enter the target status.
        /// </summary>
        public void Stop(int timeoutSeconds)
        {
            var result = ServiceController.StopServiceWithTimeout(Service.Name, timeoutSeconds);
            
            if (!string.IsNullOrEmpty(result))
            {
                throw new InvalidOperationException($"Service {Service.Name}: {result}");
            }
        }

        /// <summary>
        /// Restarts the service, by calling Stop followed by Start.
        /// If the service is stopped, Stop is skipped and Start is peformed.
        /// </summary>
        public void Restart(int timeoutSeconds)
        {
            var result = ServiceController.RestartServiceWithTimeout(Service.Name, timeoutSeconds);
            if (!string.IsNullOrEmpty(result))
            {
                throw new InvalidOperationException($"Service {Service.Name}: {result}");
            }
        }

        /// <summary>
        /// Checks if the service is running.
        /// </summary>
        /// <returns>True if the service is running, otherwise false.</returns>
        public bool IsRunning()
        {
            return Utilities.IsServiceRunning(Service.Name);
        }

        /// <summary>
        /// Sets the service startup type to the value retrieved from service/registry metadata.
        /// </summary>
        public void Enable()
        {
            SetStartupType(Service.StartupType);
        }

        /// <summary>
        /// Sets the service startup type to 'disabled'.
        /// </summary>
        public void Disable()
        {
            SetStartupType("disabled");
        }

        /// <summary>
        /// Sets the service startup type to the given startup type.
        /// </summary>
        /// <param name="startupType"></param>
        protected void SetStartupType(string startupType)
        {
            // A null result means the name is not recognised. Any other result is passed verbatim
            // as the start= value.
            var command = ServiceStartupType.GetStartupType(startupType);
            if (command == null)
            {
                throw new InvalidOperationException($"Unrecognized startup type: {startupType}. ");
            }

            // sc.exe requires the space after "start=", as in "start= auto". Without it the option
            // is not recognised.
            if (!RunExecutable(ServiceControlUtility, $"config {Service.Name} start= {command}", 1))
            {
                throw new InvalidOperationException($"Could not set startup type for service {Service.Name}.");
            }
        }

        /// <summary>
        /// Determines if the service is already registered with the OS.
        /// </summary>
        /// <returns></returns>
        public bool Exists()
        {
            return ServiceController.ServiceExists(Service.Name);
        }

        /// <summary>
        /// Checks if the service startup type is set to some of the auto-start types.
        /// </summary>
        /// <returns>True if the service is set to auto start, otherwise false.</returns>
        public bool AutoStart()
        {
            var startupType = ServiceStartupType.GetStartupType(Service.StartupType);
            // ReSharper disable once MergeIntoPattern
            return startupType == "auto" || startupType == "delayed-auto";
        }

        /// <summary>
        /// Sets the service to run with the specified user account and password.
        /// </summary>
        /// <remarks>
        /// Does not check if the user has perviously logged on to the computer,
        /// meaning the service may fail to start if the user profile is corrupt
        /// or non existent.
        /// </remarks>
        /// <param name="account">User account to assign to the service.</param>
        /// <param name="password">Password for user account.</param>
        /// <exception cref="InvalidOperationException">If the operation failed.</exception>
        public virtual void SetServiceUserAccount(string account, string password)
        {
            // Account and password are quoted and escaped, so a quote or trailing backslash in
            // either one stays inside its own argument.
            var parameters = $"config \"{Service.Name}\" obj= \"{EscapeQuotedArgument(account)}\" password= \"{EscapeQuotedArgument(password)}\"";
            if (!RunExecutable(ServiceControlUtility, parameters, 1))
            {
                throw new InvalidOperationException(
                    $"Could not set service user account for service {Service.Name}.");
            }
        }

        /// <summary>
        /// Sets the service dependencies to the Service.Dependencies collection.
        /// Validates that each dependency exists. Missing dependencies will be removed.
        /// </summary>
        protected virtual void SetDependencies()
        {
            SetDependencies(Service.Dependencies);
        }

        /// <summary>
        /// Validates the dependencies, so they existat OS level. If the dependency does not
        /// exist, it will be removed from the list.
        /// </summary>
        /// <param name="allDependencies">Dependencies to validate.</param>
        /// <returns>Dependencies that exist at OS level. </returns>
        protected IEnumerable<string> RemoveMissingServiceDependencies(IEnumerable<string> allDependencies)
        {
            var existingDependencies = new List<string>();
            var existingServiceNames = GetExistingServiceNames();
            foreach (var service in allDependencies)
            {
                // Numeric entries are installer ids, not OS services. They are dropped without the
                // missing-service log line.
                if (int.TryParse(service, out _))
                {
                    continue;
                }

                // The set ignores case. If the OS enumeration failed, the set is empty and every
                // dependency is dropped as missing.
                if (!existingServiceNames.Contains(service))
                {
                    GlobalLog.LogInfo($"Service {Service.Name} has a dependency on '{service}' which was not found. " +
                                      "This dependency will not be registered with Windows.");
                    continue;
                }

                existingDependencies.Add(service);
            }

            return existingDependencies;
        }

        protected void SetDependencies(IEnumerable<string> dependencies)
        {
            if (dependencies == null)
            {
                return;
            }

            dependencies = dependencies.Where(d => !int.TryParse(d, out _));
            // RemoveMissingServiceDependencies builds its list eagerly and queries the OS service
            // list once per call.
            dependencies = RemoveMissingServiceDependencies(dependencies);
            dependencies = dependencies.Where(d => !ServiceManager.IsInhibitedDependency(d));

            // sc.exe takes dependencies as one slash-separated list: {"Tcpip", "RpcSs"} gives
            // "depend= Tcpip/RpcSs".
            var list = string.Join("/", dependencies);
            // If nothing is left, the call is skipped, so dependencies already registered on an
            // existing service are not cleared.
            if (string.IsNullOrWhiteSpace(list))
            {
                return;
            }
            var parameters = $"config {Service.Name} depend= {list}";
            if (!RunExecutable(ServiceControlUtility, parameters, 1))
            {
                throw new InvalidOperationException($"Could not set dependencies for service {Service.Name}.");
            }
        }

        /// <summary>
        /// Sets the service to automatically restart in seconds.
        /// </summary>
        protected void SetRestart()
        {
            // Zero or a negative value skips this step, and any failure actions configured earlier
            // remain.
            if (Service.RestartSeconds <= 0)
            {
                return;
            }

            // sc.exe takes failure delays in milliseconds, so RestartSeconds 30 gives
            // "restart/30000/restart/30000//". The int multiplication wraps for values above
            // 2147483 seconds.
            var parameters =
                $"failure {Service.Name} reset= 0 actions= restart/{Service.RestartSeconds * 1000}/restart/{Service.RestartSeconds * 1000}//";

            // Uses the default exit code limit of 1 and the default 300 second timeout.
            if (!RunExecutable(ServiceControlUtility, parameters))
            {
                throw new InvalidOperationException($"Could not set restart for service {Service.Name}.");
            }
        }

        protected static bool RunExecutable(string command, string args, int exitCodeLimit = 1,
            int timeoutSeconds = 300)
        {
            return Utilities.RunExecutableWithExitCodeAndTimeout(command, args, exitCodeLimit, timeoutSeconds);
        }

        /// <summary>
        /// Sets the service user friendly description, if specified.
        /// </summary>
        protected virtual void SetDescription()
        {
            // An empty or whitespace description skips the call and leaves any existing
            // description unchanged.
            if (string.IsNullOrWhiteSpace(Service.Description))
            {
                return;
            }

            var parameters = $"description {Service.Name} \"{EscapeQuotedArgument(Service.Description)}\"";

            if (!RunExecutable(ServiceControlUtility, parameters))
            {
                throw new InvalidOperationException($"Could not set description for service {Service.Name}.");
            }
        }

        /// <summary>
        /// Sets the service user friendly name, if specified.
        /// </summary>
        protected virtual void SetDisplayName()
        {
            // Unlike the description, the display name is always written, using whatever the
            // formatter returns.
            var displayName = Formatter.FormatDisplayName(Service);
            var parameters = $"config {Service.Name} DisplayName= \"{EscapeQuotedArgument(displayName)}\"";

            if (!RunExecutable(ServiceControlUtility, parameters))
            {
                throw new InvalidOperationException($"Could not set display name for service {Service.Name}.");
            }
        }

        /// <summary>
        /// Escapes a value that is placed inside double quotes on a command line, so that
        /// quotes and backslashes in the value can't end the argument early.
        /// </summary>
        /// <param name="value">Value to escape.</param>
        /// <returns>The escaped value, or null if the value is null.</returns>
        protected static string EscapeQuotedArgument(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Backslashes are literal unless they precede a quote. Each run of backslashes before
            // a quote is doubled and the quote is escaped: a\"b becomes a\\\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because the caller's closing quote follows them:
            // C:\dir\ becomes C:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// Gets all OS level service names in the system.
        /// </summary>
        /// <returns>Existing services at the OS level.</returns>
        private static HashSet<string> GetExistingServiceNames()
        {
            var services =
                new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            try
            {
                // GetServices lists Win32 services but not driver services, so a dependency on a
                // driver is treated as missing.
                foreach (var service in System.ServiceProcess.ServiceController.GetServices())
                {
                    services.Add(service.ServiceName);
                }
            }
            catch (Win32Exception wex)
            {
                // The failure is logged, not thrown. The empty set then makes every dependency
                // count as missing.
                GlobalLog.Log(GlobalLog.LogLevel.Error, wex, "Could not retrieve services from operating system: {0}", wex.Message);
            }

            return services;
        }

        protected virtual void ValidateServiceInformation(ServiceInformation service)
        {
            // File.Exists also returns false for a directory path or a file the process cannot
            // access, not only for an absent file.
            if (!File.Exists(service.Executable))
            {
                throw new InvalidOperationException($"Service executable not found for service {service.Name}: \"{service.Executable}\".");
            }
        }
    }
}
