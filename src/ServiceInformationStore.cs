/*
 * Keeps service metadata as registry values under HKEY_LOCAL_MACHINE\RegistryRoot\ServiceMetadata,
 * with one subkey per service name, and rebuilds ServiceInformation objects from them. Every read
 * and write goes through RegistryKeyAction. It opens the requested subkey via GetRegistryKey,
 * passes it to a callback (possibly as null) and disposes it afterwards, so callbacks must handle
 * a missing key. Reading picks between two layouts. The current layout is marked by the service
 * name in the key's unnamed default value; the legacy layout holds only an unregister command.
 * Dependencies are stored as one '/'-joined string and split back by ParseDependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    public sealed class ServiceInformationStore
    {
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE. The root itself must already exist, because
        /// GetRegistryKey throws rather than creating it.
        /// </summary>
        public string RegistryRoot { get; }

        /// <summary>
        /// Child of RegistryRoot that holds one subkey per service and also carries the service
        /// manager flag as a value.
        /// </summary>
        private const string SERVICE_METADATA_SUB_KEY = "ServiceMetadata";

        // Metadata key names.
        private const string SERVICE_NAME = null;
        private const string EXECUTABLE = "Executable";
        private const string DISPLAY_NAME = "DisplayName";
        private const string DESCRIPTION = "Description";
        private const string STARTUP_TYPE = "StartupType";
        private const string UNREGISTER_COMMAND = "UnregisterCommand";
        private const string DEPENDENCIES = "Dependencies";
        private const string REGISTRATION_TYPE = "RegistrationType";
        private const string REGISTRATION_OPTIONS = "RegisterCommandOptions";
        private const string RESTART_SECONDS = "RestartSeconds";
        private const string REGISTRATION_INDEX = "RegistrationIndex";
        private const string SERVICE_MANAGER_FLAG = "ServiceManager";
        
        /// <summary>
        /// Used when a service has no startup type on write or no stored value on read, and also
        /// given to several legacy services by name.
        /// </summary>
        public const string DefaultStartupType = "MANUAL";
        /// <summary>
        /// Same separator the handler uses when passing dependencies to sc.exe, so a stored list
        /// and a command-line list share one format.
        /// </summary>
        public const char DependencyListSeparator = '/';

        public ServiceInformationStore(string registryRoot)
        {
            if (string.IsNullOrWhiteSpace(registryRoot))
            {
                throw new ArgumentNullException(nameof(registryRoot));
            }

            RegistryRoot = registryRoot;
        }

        /// <summary>
        /// Retrieves known information about the service.
        /// </summary>
        /// <param name="serviceName">Service name to retrieve information about.</param>
        /// <returns>ServiceInformation instance with values from store, or null if instance was not found.</returns>
        /// <exception cref="ArgumentNullException">If serviceName is null or empty</exception>
        public ServiceInformation GetServiceInformation(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            // Stays null when the subkey is absent, because RegistryKeyAction passes null to the
            // callback and the reader returns null for it.
            ServiceInformation information = null;
            // Relative to RegistryRoot, e.g. service 'Foo' reads ServiceMetadata\Foo.
            // createIfMissing is not passed, so a lookup never creates keys.
            var subKeyPath = $"{SERVICE_METADATA_SUB_KEY}\\{serviceName}";
            RegistryKeyAction(subKeyPath, (serviceKey) =>
            {
                information = ReadServiceInformationFromRegistryKey(serviceKey);
            });

            return information;
        }

        /// <summary>
        /// Retrieves the top level service information from the store.
        /// </summary>
        /// <returns>Top level service information.</returns>
        /// <exception cref="InvalidOperationException">If service information could not be loaded for a known sub key.</exception>
        public IEnumerable<ServiceInformation> GetServiceInformation()
        {
            var services = new List<ServiceInformation>();

            // Each subkey name of ServiceMetadata is treated as a service name. A subkey that
            // reads back as null aborts the whole load instead of being skipped.
            foreach (var serviceKeyName in GetRegisteredServiceNames())
            {
                var serviceInformation = GetServiceInformation(serviceKeyName);
                if (serviceInformation == null)
                {
                    throw new InvalidOperationException($"Could not read service information for {serviceKeyName}.");
                }

                services.Add(serviceInformation);
            }

            return services;
        }

        /// <summary>
        /// Removes information for a registered service.
        /// </summary>
        /// <param name="serviceName">Service name whose information should be removed.
        /// If the service name is not registered, the call is skipped.</param>
        /// <exception cref="ArgumentNullException">If serviceName is null or empty.</exception>
        public void RemoveServiceInformation(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            // The parent key is opened because DeleteSubKeyTree removes a child of the key it is
            // called on. A missing parent means there is nothing to remove.
            RegistryKeyAction(SERVICE_METADATA_SUB_KEY, (serviceMetadataKey) =>
            {
                if (serviceMetadataKey == null)
                {
                    return;
                }

                var subKeyNames = serviceMetadataKey.GetSubKeyNames();
                // The case-insensitive check matches how registry key names compare. It also keeps
                // DeleteSubKeyTree from throwing for a name that isn't there.
                if (subKeyNames.Contains(serviceName, StringComparer.OrdinalIgnoreCase))
                {
                    serviceMetadataKey.DeleteSubKeyTree(serviceName);
                }
            });
        }
        
        /// <summary>
        /// Updates the information store with provided service information.
        /// </summary>
        /// <param name="serviceInformation">Service information. If information for a service with
        /// the same key exist, it will be overwritten.</param>
        public void UpdateServiceInformation(ServiceInformation serviceInformation)
        {
            if (serviceInformation == null)
            {
                throw new ArgumentNullException(nameof(serviceInformation));
            }

            // createIfMissing is true, so the first update creates ServiceMetadata. The null check
            // below covers creation itself failing.
            RegistryKeyAction(SERVICE_METADATA_SUB_KEY, (serviceMetadataKey) =>
            {
                if (serviceMetadataKey == null)
                {
                    throw new InvalidOperationException("Service metadata key does not exist.");
                }

                // CreateSubKey also opens an existing key, so an update overwrites values in
                // place. Values skipped below because they are null keep whatever was stored
                // before.
                using (var key = serviceMetadataKey.CreateSubKey(serviceInformation.Name, true))
                {
                    if(key == null)
                    {
                        throw new InvalidOperationException("Could not create or open service registry key.");
                    }
         
                    // SERVICE_NAME is null, which addresses the key's unnamed default value. Its
                    // presence is what later marks the key as the current layout rather than
                    // legacy.
                    key.SetValue(SERVICE_NAME, serviceInformation.Name);
                    key.SetValue(EXECUTABLE, serviceInformation.Executable);
                        
                    // Stored as the enum name, e.g. 'DotNet', so GetRegistrationType can parse it
                    // back with Enum.TryParse.
                    key.SetValue(REGISTRATION_TYPE, serviceInformation.RegistrationType.ToString());
                    // Written as an int even when zero or negative, unlike RestartSeconds below.
                    key.SetValue(REGISTRATION_INDEX, serviceInformation.RegistrationIndex);
                    key.SetValue(STARTUP_TYPE, serviceInformation.StartupType ?? DefaultStartupType);

                    key.SetValueIfPresent(DISPLAY_NAME, serviceInformation.DisplayName);
                    key.SetValueIfPresent(DESCRIPTION, serviceInformation.Description);
                    // JoinDependencies turns null into an empty string, which is not null, so this
                    // value is always written. ParseDependencies maps it back to an empty array.
                    key.SetValueIfPresent(DEPENDENCIES, JoinDependencies(serviceInformation.Dependencies));
                    key.SetValueIfPresent(REGISTRATION_OPTIONS, serviceInformation.RegisterCommandOptions);
                    // Resolves to the int overload, which skips values of zero or below. The
                    // reader then falls back to 0.
                    key.SetValueIfPresent(RESTART_SECONDS, serviceInformation.RestartSeconds);
                    key.SetValueIfPresent(UNREGISTER_COMMAND, serviceInformation.UnregisterCommand);
                }
            }, true);
        }

        /// <summary>
        /// Parses a service dependency list.
        /// </summary>
        /// <param name="dependencies">Dependencies as read from the information store.</param>
        /// <returns></returns>
        public static string[] ParseDependencies(string dependencies)
        {
            if (string.IsNullOrWhiteSpace(dependencies))
            {
                // Empty or whitespace input gives an empty array rather than null, so callers can
                // check Length without a null test.
                return new string[0];
            }

            // Entries are not trimmed and empty ones are kept: 'A//B' yields three items, the
            // middle one empty.
            return dependencies.Split(DependencyListSeparator);
        }

        /// <summary>
        /// Joins a list of service dependencies.
        /// </summary>
        /// <param name="dependencies">Array of dependencies to join.</param>
        /// <returns></returns>
        public static string JoinDependencies(IEnumerable<string> dependencies)
        {
            if (dependencies == null)
            {
                // Returns an empty string rather than null, so the caller's write still happens
                // and reads back as an empty array.
                return string.Empty;
            }

            return string.Join(DependencyListSeparator.ToString(), dependencies);
        }

        /// <summary>
        /// Sets the flag used to determine if the service manager is enabled or not.
        /// </summary>
        /// <param name="value">True to enable the service manager, otherwise false.</param>
        public void SetServiceManagerFlag(bool value = true)
        {
            // Opened without createIfMissing. If ServiceMetadata doesn't exist yet, the key is
            // null and the flag is not written, with no error.
            RegistryKeyAction(SERVICE_METADATA_SUB_KEY, (key) =>
            {
                // A bool goes through RegistryKey.SetValue(string, object), which stores it as its
                // string form 'True' or 'False'. GetServiceManagerFlag converts that text back.
                key?.SetValue(SERVICE_MANAGER_FLAG, value);
            });
        }

        /// <summary>
        /// Retrieves the value of the service manager flag.
        /// </summary>
        /// <returns>True if the service manager is enabled, otherwise false. If the flag could not
        /// be retrieved due to an error, false is returned.</returns>
        public bool GetServiceManagerFlag()
        {
            var value = false;
            RegistryKeyAction(SERVICE_METADATA_SUB_KEY, (key) =>
            {
                // Convert.ChangeType turns the stored 'True'/'False' text into a bool. A missing
                // key, a missing value or unparsable text all give false.
                value = key?.GetValue<bool>(SERVICE_MANAGER_FLAG, false) ?? false;
            });

            return value;
        }

        /// <summary>
        /// Reads service information out of the supplied registry service key.
        /// </summary>
        /// <param name="serviceKey">Registry key to read information from.</param>
        /// <returns>The read service information, or null if the key is null.</returns>
        private static ServiceInformation ReadServiceInformationFromRegistryKey(RegistryKey serviceKey)
        {
            if (serviceKey == null)
            {
                return null; 
            }

            // A missing default value (see UpdateServiceInformation) sends the key to the legacy
            // reader.
            if (serviceKey.GetValue<string>(SERVICE_NAME, null) == null)
            {
                return ReadServiceInformationFromLegacyRegistryKey(serviceKey);
            }
            // These overloads without defaults throw InvalidCastException if the value is missing.
            // A blank executable also makes the ServiceInformation constructor throw.
            var serviceName = serviceKey.GetValue<string>(SERVICE_NAME);
            var executable = serviceKey.GetValue<string>(EXECUTABLE);

            // RegistrationIndex falls back to -1, which the startup comparer ignores because it
            // orders only by positive indices.
            var information = new ServiceInformation(serviceName, executable)
            {
                DisplayName = serviceKey.GetValue<string>(DISPLAY_NAME, string.Empty),
                Description = serviceKey.GetValue<string>(DESCRIPTION, string.Empty),
                StartupType = serviceKey.GetValue<string>(STARTUP_TYPE, DefaultStartupType),
                RegistrationIndex = serviceKey.GetValue<int>(REGISTRATION_INDEX, -1),
                UnregisterCommand = serviceKey.GetValue<string>(UNREGISTER_COMMAND, null),
                RegisterCommandOptions = serviceKey.GetValue<string>(REGISTRATION_OPTIONS, null),
                RestartSeconds = serviceKey.GetValue<int>(RESTART_SECONDS, 0),
            };

            var dependencyList = serviceKey.GetValue<string>(DEPENDENCIES, string.Empty);
            information.Dependencies = ParseDependencies(dependencyList);

            // Set after construction because, for keys written without a type, the type is
            // inferred from the unregister command.
            information.RegistrationType = GetRegistrationType(serviceKey, serviceName);

            return information;
        }

        private static ServiceInformation ReadServiceInformationFromLegacyRegistryKey(
            RegistryKey serviceKey)
        {
            if (serviceKey == null)
            {
                return null;
            }

            // Legacy keys have no stored name, so the last element of the key path is used, e.g.
            // ...\ServiceMetadata\Foo gives 'Foo'.
            var serviceName = serviceKey.GetLocalName();
            // Required here: a missing value throws InvalidCastException, since the executable is
            // derived from this command.
            var unregisterCommand = serviceKey.GetValue<string>(UNREGISTER_COMMAND);
            var serviceController = new NTServiceController();
            // Item1 of the parsed unregister command is taken as the executable path.
            var executable = serviceController.ParseServiceCommand(unregisterCommand).Item1;

            // Legacy entries are always SelfRegister with no dependencies. The startup type comes
            // from a fixed name table, since none is stored.
            var information = new ServiceInformation(serviceName, executable)
            {
                RegistrationType = RegistrationType.SelfRegister,
                StartupType = GetStandardServiceStartupType(serviceName),
                UnregisterCommand = unregisterCommand,
                Dependencies = new string[0]
            };
            GlobalLog.LogInfo("Loaded service information from legacy service metadata: {0}", serviceName);
            return information;
        }

        private static string GetStandardServiceStartupType(string serviceName)
        {
            // Names not listed get AUTO, one name gets DELAYED and a fixed group gets
            // DefaultStartupType. The string switch is case-sensitive, unlike registry key names.
            var startupType = "AUTO";

            switch (serviceName)
            {
                case "IONRS":
                    startupType = "DELAYED";
                    break;
                case "PMLMK":
                case "LANVARIAAlertMonitor":
                case "PMLCM":
                case "PMLOPC":
                case "PQDIFExporter":
                case "SWMDBUS":
                    startupType = DefaultStartupType;
                    break;
            }

            return startupType;
        }

        private static RegistrationType GetRegistrationType(RegistryKey serviceKey, string serviceName)
        {
            RegistrationType registrationType;
            var registrationTypeString = serviceKey.GetValue<string>(REGISTRATION_TYPE, null);
            if (registrationTypeString != null)
            {
                // Enum.TryParse here is case-sensitive and also accepts numeric strings, so '1'
                // parses even though only names are written.
                if (!Enum.TryParse<RegistrationType>(registrationTypeString, out registrationType))
                {
                    throw new
                        InvalidOperationException(
                            $"Unknown service registration type for {serviceName}: {registrationTypeString}.");
                }
            }
            else
            {
                // Keys with no stored type infer it: no unregister command means DotNet, otherwise
                // SelfRegister.
                registrationType = string.IsNullOrWhiteSpace(
                    serviceKey.GetValue<string>(UNREGISTER_COMMAND, null))
                    ? RegistrationType.DotNet
                    : RegistrationType.SelfRegister;
            }

            return registrationType;
        }

        private IEnumerable<string> GetRegisteredServiceNames()
        {
            // Returns an empty array, not null, when ServiceMetadata is missing, so enumeration
            // yields nothing.
            var serviceNames = new string[0];

            RegistryKeyAction(SERVICE_METADATA_SUB_KEY, (serviceMetadataKey) =>
            {
                if (serviceMetadataKey != null)
                {
                    serviceNames = serviceMetadataKey.GetSubKeyNames();
                }
            });

            return serviceNames;
        }

        private RegistryKey GetRegistryKey(string subKeyPath = null, bool createIfMissing = false)
        {
            // Opened writable even for reads. The base key is disposed at the end of this block;
            // the returned subkey is a separate handle that RegistryKeyAction disposes.
            using (var localKeyBase = Registry.LocalMachine.OpenSubKey(RegistryRoot, true))
            {
                subKeyPath = subKeyPath ?? string.Empty;

                if (localKeyBase == null)
                {
                    // The root itself is never created. Only keys below it are, and only when
                    // createIfMissing is set.
                    throw new InvalidOperationException($"Registry root key does not exist: {RegistryRoot}.");
                }

                var subKey = localKeyBase.OpenSubKey(subKeyPath, true);
                // Without createIfMissing, a missing subkey comes back as null, which every
                // callback must handle.
                if (subKey == null && createIfMissing)
                {
                    subKey = localKeyBase.CreateSubKey(subKeyPath, true);
                }

                return subKey;
            }
        }

        private void RegistryKeyAction(string subKeyPath, Action<RegistryKey> keyAction, bool createIfMissing = false)
        {
            using (var key = GetRegistryKey(subKeyPath, createIfMissing))
            {
                // The key is disposed after the callback returns, so callbacks must copy out any
                // data they need and not keep the key.
                keyAction.Invoke(key);
            }
        }
    }
}
