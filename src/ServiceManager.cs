/*
 * Tracks the services an installer wants, and applies install, start, stop, enable, disable,
 * remove, verify and account changes to them. Static state holds a name-ordered registration list,
 * a registry root and a formatter, so every instance shares one set. Register* calls fill the
 * list, and InstallRegisteredServices then installs each entry in startup order and records a
 * managed flag in the store. Later operations read service records back from the store under the
 * registry root, build a handler per registration type, and run it in startup or reverse order.
 * Each failure is logged and folded into the boolean result, so the remaining services are still
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Every field is static, so separate instances read and change the same registrations,
    /// registry root, formatter and delay. The constructor only fills in values that are still
    /// missing.
    /// </summary>
    public sealed class ServiceManager
    {
        /// <summary>
        /// Holds services in the order they were registered until SortRegisteredServiceList puts
        /// them into startup order. Names are unique, compared without regard to case.
        /// </summary>
        private static readonly List<ServiceInformation> RegisteredServices
            = new List<ServiceInformation>();
        /// <summary>
        /// Compared without regard to case, so "Svc" and "SVC" count as the same dependency.
        /// </summary>
        private static readonly HashSet<string> InhibitedServiceDependencies 
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reset to false by every successful AddServiceRegistration, so the next visit sorts the
        /// list again. While it stays true, repeated visits skip the sort.
        /// </summary>
        private static bool _isRegisteredServiceListSorted;
        /// <summary>
        /// Blank until AutoInitialize or SetRegistryRoot sets it. The RegistryRoot property throws
        /// while it is blank.
        /// </summary>
        private static string _registryRoot;

        /// <summary>
        /// Passed to every handler that GetServiceHandler builds. It stays null if neither
        /// AutoInitialize nor InitializeServiceManager supplied a manufacturer and product name.
        /// </summary>
        private static IServiceFormatter _formatter;

        /// <summary>
        /// Pause between consecutive handler operations in VisitInstalledServiceHandlers. It is
        /// read on each pause, so a change takes effect for the next operation.
        /// </summary>
        private static double _serviceOperationDelaySeconds = 0.5;

        public static bool IsInhibitedDependency(string dependency)
        {
            return InhibitedServiceDependencies.Contains(dependency);
        }

        public static bool IsSqlServerRemote { get; private set; }

        /// <summary>
        /// Takes text from the caller. Any value that parses as a non-negative double replaces the
        /// delay. "0" removes the pause, while "-1" or "abc" leave the old value in place and log a
        /// warning.
        /// </summary>
        public static void SetServiceOperationDelay(string seconds)
        {
            double outputSeconds;
            if (double.TryParse(seconds, out outputSeconds) && outputSeconds >= 0)
            {
                _serviceOperationDelaySeconds = outputSeconds;
            }
            else
            {
                LogWarning(string.Format("Could not set service operation delay to '{0}'", seconds));
            }
        }

        /// <summary>
        /// Each construction runs AutoInitialize again. Because the fields are static, only the
        /// first instance that finds the globals present changes anything.
        /// </summary>
        public ServiceManager()
        {
            AutoInitialize();
        }
        /// <summary>
        /// Reads global AppDomain properties to fill whichever of the registry root and formatter
        /// is still unset. A value that is already set is never overwritten. Each one is set only
        /// when both of its inputs are non-blank; otherwise it stays unset and no error is raised.
        /// </summary>
        private static void AutoInitialize()
        {
            if (string.IsNullOrWhiteSpace(_registryRoot))
            {
                string brandRegistryRoot = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalBrandRegistryRoot");
                string displayVersion = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalDisplayVersion");
                if (!(string.IsNullOrWhiteSpace(displayVersion) || string.IsNullOrWhiteSpace(brandRegistryRoot)))
                {
                    // Joins the brand root and the display version with a backslash, so "A" and
                    // "B" give the registry path "A\B".
                    _registryRoot = string.Format(@"{0}\{1}", brandRegistryRoot, displayVersion);
                    InstallerUtil.GlobalLog.LogInfo("ServiceManager auto initialize configured registry root: '{0}'", _registryRoot);
                }
            }

            if (_formatter == null)
            {
                string manufacturer = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalBrandCompanyName");
                string productName = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalBrandProductName");
                if (!(string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(productName)))
                {
                    _formatter = new VendorSpecificServiceFormatter(manufacturer, productName);
                    InstallerUtil.GlobalLog.LogInfo("ServiceManager auto initialize configured service formatter: '{0}'; '{1}'", manufacturer, productName);
                }
            }

        }

        /// <summary>
        /// Every store-backed operation reads the root through this property, so calling one before
        /// a root is set throws InvalidOperationException.
        /// </summary>
        private static string RegistryRoot
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_registryRoot))
                {
                    throw new InvalidOperationException("The registry root has not been set. The SetRegistryRoot method must be called first.");
                }

                return _registryRoot;
            }
            set { _registryRoot = value; }
        }

        /// <summary>
        /// Whitespace-only paths are rejected with ArgumentNullException, just like null. The
        /// method never returns false.
        /// </summary>
        public bool SetRegistryRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            RegistryRoot = path;

            return true;
        }

        /// <summary>
        /// Replaces both the registry root and the formatter, even if AutoInitialize already set
        /// them. The manufacturer and product name are not checked here.
        /// </summary>
        public bool InitializeServiceManager(string registryRoot, string manufacturer, string productName)
        {
            SetRegistryRoot(registryRoot);
            _formatter = new VendorSpecificServiceFormatter(manufacturer, productName);
            return true;
        }

        /// <summary>
        /// Only adds the service to the in-memory list; nothing reaches the system or the store
        /// until InstallRegisteredServices runs. The log line is written whether or not
        /// AddServiceRegistration kept the entry.
        /// </summary>
        public bool RegisterService(string serviceName, string executable, string startupType, string dependencies, string registrationOptions)
        {
            // ValidateServiceInformation, called from AddServiceRegistration, throws
            // ArgumentException if the startup type is blank.
            var serviceInformation = new ServiceInformation(serviceName, executable)
            {
                RegistrationType = RegistrationType.SelfRegister,
                Dependencies = ServiceInformationStore.ParseDependencies(dependencies),
                RegisterCommandOptions = registrationOptions,
                StartupType = startupType,
            };

            AddServiceRegistration(serviceInformation);

            LogAction(string.Format("Registered service: {0}", serviceName));

            return true;
        }

        /// <summary>
        /// Works like RegisterService but marks the entry as DotNet, so GetServiceHandler later
        /// builds a DotNetServiceHandler. It also carries a display name and description.
        /// </summary>
        public bool RegisterDotNetService(string serviceName, string executable, string startupType, string dependencies, string registrationOptions, string displayName, string description)
        {
            var serviceInformation = new ServiceInformation(serviceName, executable)
            {
                RegistrationType = RegistrationType.DotNet,
                Dependencies = ServiceInformationStore.ParseDependencies(dependencies),
                RegisterCommandOptions = registrationOptions,
                StartupType = startupType,
                DisplayName = displayName,
                Description = description,
            };

            AddServiceRegistration(serviceInformation);

            LogAction(string.Format("Registered .NET service: {0}", serviceName));

            return true;
        }

        /// <summary>
        /// Custom entries carry their own register and unregister commands in place of registration
        /// options, and are later handled by CustomServiceHandler.
        /// </summary>
        public bool RegisterCustomService(string serviceName, string executable, string startupType, string dependencies, string registerCommand, string unregisterCommand, string displayName, string description)
        {
            var serviceInformation = new ServiceInformation(serviceName, executable)
            {
                RegistrationType = RegistrationType.Custom,
                Dependencies = ServiceInformationStore.ParseDependencies(dependencies),
                RegisterCommand = registerCommand,
                UnregisterCommand = unregisterCommand,
                StartupType = startupType,
                DisplayName = displayName,
                Description = description,
            };

            AddServiceRegistration(serviceInformation);

            LogAction(string.Format("Registered custom service: {0}", serviceName));

            return true;
        }

        /// <summary>
        /// Accepts a '/'-separated list, so "A/B" inhibits both names. Names already present are
        /// ignored by the set.
        /// </summary>
        public void InhibitServiceDependency(string dependency)
        {
            foreach (var svc in ParseServiceList(dependency))
            {
                InhibitedServiceDependencies.Add(svc);
            }
        }

        /// <summary>
        /// Changes only a service registered in this process; the store is not touched. It returns
        /// false only for a blank name, and an unknown service gives a warning but still returns
        /// true.
        /// </summary>
        public bool SetServiceRestart(string serviceName, int restartSeconds)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                LogWarning("Service name must be provided.");
                return false;
            }

            // A zero or negative value is still stored below; the warning only notes its effect.
            if (restartSeconds <= 0)
            {
                LogWarning(string.Format("Restart value of {0} will disable service restart.", restartSeconds));
            }

            // Only one entry can match, because AddServiceRegistration refuses names that are
            // already registered.
            var serviceInformation = GetRegisteredService(serviceName);

            if (serviceInformation == null)
            {
                LogWarning(string.Format("Service {0} is not registered.", serviceName));
                return true;
            }

            serviceInformation.RestartSeconds = restartSeconds;

            return true;
        }

        /// <summary>
        /// Installs in startup order. Errors are logged at Error level, and a failing service does
        /// not stop the rest.
        /// </summary>
        public bool InstallRegisteredServices()
        {
            var result = VisitRegisteredServiceHandlers(
                handler =>
                {
                    LogAction(string.Format("Installing service: {0}", handler.Service.Name));
                    handler.Install();
                },
                "Could not install service: {0}", true);

            // The flag records whether every install succeeded. The guarded operations check it
            // through ManagedServiceGuard and skip their work while it is false.
            var store = new ServiceInformationStore(RegistryRoot);
            store.SetServiceManagerFlag(result);

            return result;
        }

        /// <summary>
        /// Uses the services recorded in the store, not the in-memory registrations, and removes
        /// them in reverse startup order so dependents go first. Unlike the Stop, Start, Disable,
        /// Halt and Enable methods, it does not check the managed flag.
        /// </summary>
        public bool RemoveInstalledServices()
        {
            var result = VisitInstalledServiceHandlers(
                    startupOrder: false,
                    visitor: handler =>
                        {
                            LogAction(string.Format("Removing service: {0}", handler.Service.Name));
                            handler.Uninstall();
                        },
                    errorFormat: "Could not remove service: {0}");

            return result;
        }

        /// <summary>
        /// Names come from a '/'-separated list. Each named service is stopped and then
        /// uninstalled.
        /// </summary>
        public bool RemoveService(string serviceNameList, int stopTimeoutSeconds)
        {
            if (string.IsNullOrWhiteSpace(serviceNameList))
            {
                return true;
            }

            var result = true;
            var serviceNames = ParseServiceList(serviceNameList);
            var store = new ServiceInformationStore(RegistryRoot);
            foreach (var serviceName in serviceNames)
            {
                // Each name runs in its own wrapper, so one failure logs a warning and sets the
                // result to false without stopping the loop. A name with no store record is
                // skipped and counts as success.
                result &= SafeActionWrapper(() =>
                    {
                        LogAction(string.Format("Removing service: {0}", serviceName));
                        var service = store.GetServiceInformation(serviceName);
                        if (service == null)
                        {
                            return;
                        }

                        var handler = GetServiceHandler(service);

                        handler.Stop(stopTimeoutSeconds);
                        handler.Uninstall();

                    },
                    "Could not remove service: {0}", serviceName);
            }
            return result;
        }


        /// <summary>
        /// Starts the services in the order they are listed, not in dependency order. Names unknown
        /// to the store are skipped without error.
        /// </summary>
        public bool StartService(string serviceNameList, int startTimeoutSeconds)
        {
            if (string.IsNullOrWhiteSpace(serviceNameList))
            {
                return true;
            }

            var result = true;
            var serviceNames = ParseServiceList(serviceNameList);
            var store = new ServiceInformationStore(RegistryRoot);
            foreach (var serviceName in serviceNames)
            {
                result &= SafeActionWrapper(() =>
                {
                    LogAction(string.Format("Starting service: {0}", serviceName));
                    var service = store.GetServiceInformation(serviceName);
                    if (service == null)
                    {
                        return;
                    }

                    var handler = GetServiceHandler(service);

                    handler.Start(startTimeoutSeconds);
                },
                        "Could not start service: {0}.", serviceName);
            }
            return result;
        }

        /// <summary>
        /// Stops the services in the order they are listed. A blank list returns true at once.
        /// </summary>
        public bool StopService(string serviceNameList, int stopTimeoutSeconds)
        {
            if (string.IsNullOrWhiteSpace(serviceNameList))
            {
                return true;
            }

            var result = true;
            var serviceNames = ParseServiceList(serviceNameList);
            var store = new ServiceInformationStore(RegistryRoot);
            foreach (var serviceName in serviceNames)
            {
                result &= SafeActionWrapper(() =>
                {
                    LogAction(string.Format("Stopping service: {0}", serviceName));
                    var service = store.GetServiceInformation(serviceName);
                    if (service == null)
                    {
                        return;
                    }

                    var handler = GetServiceHandler(service);

                    handler.Stop(stopTimeoutSeconds);
                },
                        "Could not stop service: {0}", serviceName);
            }
            return result;
        }

        /// <summary>
        /// If the store is not marked as managed, nothing is stopped and true is returned.
        /// Otherwise services stop in reverse startup order with the configured delay between them.
        /// </summary>
        public bool StopInstalledServices(int timeoutSeconds)
        {
            if (!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name))
            {
                return true;
            }

            var result = VisitInstalledServiceHandlers(
                    startupOrder: false,
                    visitor: handler =>
                    {
                        LogAction(string.Format("Stopping service: {0}", handler.Service.Name));
                        handler.Stop(timeoutSeconds);
                    },
                    errorFormat: "Could not stop service: {0}");

            return result;
        }

        /// <summary>
        /// Runs in startup order so dependencies start before their dependents.
        /// </summary>
        public bool StartInstalledServices(int timeoutSeconds)
        {
            if (!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name))
            {
                return true;
            }

            var result = VisitInstalledServiceHandlers(
                    startupOrder: true,
                    visitor: handler =>
                    {
                        // Services the handler reports as not auto-start are skipped and not
                        // counted as failures.
                        if (!handler.AutoStart())
                        {
                            return;
                        }

                        LogAction(string.Format("Starting service: {0}", handler.Service.Name));
                        handler.Start(timeoutSeconds);
                    },
                    errorFormat: "Could not start service: {0}");

            return result;
        }

        /// <summary>
        /// Disables in reverse startup order. The services are not stopped; HaltInstalledServices
        /// does both.
        /// </summary>
        public bool DisableInstalledServices()
        {
            if (!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name))
            {
                return true;
            }

            var result = VisitInstalledServiceHandlers(
                    startupOrder: false,
                    visitor: handler =>
                    {
                        LogAction(string.Format("Disabling service: {0}", handler.Service.Name));
                        handler.Disable();
                    },
                    errorFormat: "Could not disable service: {0}");

            return result;
        }

        /// <summary>
        /// Each service is disabled before it is stopped, so it cannot be started again once
        /// stopped.
        /// </summary>
        public bool HaltInstalledServices(int timeoutSeconds)
        {
            if (!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name))
            {
                return true;
            }

            var result = VisitInstalledServiceHandlers(
                    startupOrder: false,
                    visitor: handler =>
                    {
                        LogAction(string.Format("Halting service: {0}", handler.Service.Name));
                        handler.Disable();
                        handler.Stop(timeoutSeconds);
                    },
                    errorFormat: "Could not halt service: {0}");

            return result;
        }

        /// <summary>
        /// Enables in startup order, which is the reverse of DisableInstalledServices.
        /// </summary>
        public bool EnableInstalledServices()
        {
            if (!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name))
            {
                return true;
            }

            var result = VisitInstalledServiceHandlers(
                    startupOrder: true,
                    visitor: handler =>
                    {
                        LogAction(string.Format("Enabling service: {0}", handler.Service.Name));
                        handler.Enable();
                    },
                    errorFormat: "Could not enable service: {0}");

            return result;
        }

        /// <summary>
        /// Two things can fail this check: a missing service sets verified, and an exception makes
        /// the visit return false. Both must hold for success. Because logError is false here,
        /// exceptions are logged as warnings, while missing services are logged as errors.
        /// </summary>
        public bool VerifyRegisteredServices()
        {
            var verified = true;
            var result =
            VisitRegisteredServiceHandlers(
                    handler =>
                    {
                        if (!handler.Exists())
                        {
                            verified = false;
                            LogError(string.Format("Registered service {0} was not found.", handler.Service.Name));
                        }

                    },
                    "Could not verify registered service: {0}");

            return verified && result;
        }

        /// <summary>
        /// A missing service is reported and its running check is skipped. When checkIfRunning is
        /// true, an auto-start service that is not running also fails the check.
        /// </summary>
        public bool VerifyInstalledServices(bool checkIfRunning)
        {
            if (!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name))
            {
                return true;
            }

            var verified = true;
            var result =
            VisitInstalledServiceHandlers(
                    startupOrder: true,
                    visitor: handler =>
                    {
                        if (!handler.Exists())
                        {
                            verified = false;
                            LogError(string.Format("Installed service {0} was not found.", handler.Service.Name));
                            return;
                        }

                        if (checkIfRunning && handler.AutoStart() && !handler.IsRunning())
                        {
                            verified = false;
                            LogError(string.Format("Installed service {0} is not running.", handler.Service.Name));
                        }
                    },
                    errorFormat: "Could not verify installed service: {0}", logError: true);

            return verified && result;
        }

        /// <summary>
        /// The &amp;&amp; short-circuits: if the registration report returns false, the install
        /// status is not logged at all.
        /// </summary>
        public bool LogServiceStatus()
        {
            return LogServiceRegistrationStatus()
                   && LogServiceInstallStatus();
        }

        /// <summary>
        /// Collects one line per registered service after the startup sort, then writes them all as
        /// a single log entry.
        /// </summary>
        public bool LogServiceRegistrationStatus()
        {
            var status = new List<string> { "Registered Service Status" };
            var result = VisitRegisteredServices(service => status.Add(service.ToString()));
            InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Information, string.Join(Environment.NewLine, status));

            return result;
        }

        /// <summary>
        /// Puts the registry root in the heading; reading it throws if the root was never set.
        /// </summary>
        public bool LogServiceInstallStatus()
        {
            var status = new List<string> { string.Format("Installed Service Status ({0})", RegistryRoot) };
            var result = VisitInstalledServices(startupOrder: true, visitor: service => status.Add(service.ToString()));
            InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Information, string.Join(Environment.NewLine, status));

            return result;
        }

        /// <summary>
        /// A null or empty list applies the account to every installed service in reverse startup
        /// order. Otherwise only the named services get it, looked up in the store.
        /// </summary>
        public bool SetServiceUserAccount(string account, string password, string serviceNameList)
        {
            var result = true;
            if (string.IsNullOrEmpty(serviceNameList))
            {
                result = VisitInstalledServiceHandlers(
                        startupOrder: false,
                        visitor: handler =>
                        {
                            LogAction(string.Format("Setting user account on: {0}", handler.Service.Name));
                            handler.SetServiceUserAccount(account, password);
                        },
                        errorFormat: "Could not set user account on service: {0}");

                InstallerUtil.GlobalLog.LogInfo("Updated account info for installed services");
            }
            else
            {
                // This split keeps empty entries, unlike ParseServiceList, so "A//B" yields three
                // names, the middle one empty.
                var serviceList = serviceNameList.Split('/');
                var store = new ServiceInformationStore(RegistryRoot);
                foreach (var serviceName in serviceList)
                {
                    result &=
                    SafeActionWrapper(() =>
                        {
                            LogAction(string.Format("Setting user account on service: {0}", serviceName));
                            var service = store.GetServiceInformation(serviceName);
                            if (service == null)
                            {
                                return;
                            }

                            var handler = GetServiceHandler(service);

                            handler.SetServiceUserAccount(account, password);
                        },
                        "Could not set user account on service: {0}", serviceName);

                    // Written after every name, whether the wrapper succeeded, failed, or found no
                    // record.
                    InstallerUtil.GlobalLog.LogInfo("Updated account info for service {0}", serviceName);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes only the stored records; installed services are neither stopped nor uninstalled.
        /// It reads the root, so it throws if the root was never set.
        /// </summary>
        public bool RemoveAllServiceMetadata()
        {
            var store = new ServiceInformationStore(RegistryRoot);

            var allMetadata = store.GetServiceInformation();
            foreach (var serviceInformation in allMetadata)
            {
                store.RemoveServiceInformation(serviceInformation.Name);
            }

            return true;
        }

        /// <summary>
        /// Unlike the start and stop methods, a blank list throws here instead of returning true.
        /// </summary>
        public bool RemoveServiceMetadata(string serviceNameList)
        {
            if (string.IsNullOrWhiteSpace(serviceNameList))
            {
                throw new ArgumentNullException("serviceNameList");
            }

            var serviceNames = ParseServiceList(serviceNameList);

            var store = new ServiceInformationStore(RegistryRoot);
            foreach (var serviceName in serviceNames)
            {
                store.RemoveServiceInformation(serviceName);
            }

            return true;
        }

        /// <summary>
        /// Reads its records from the earlier product's registry key, but the handlers come from
        /// GetServiceHandler, which ties them to the current RegistryRoot. So the current root must
        /// be set. Nothing here catches exceptions, so a failing service ends the loop and the
        /// exception reaches the caller.
        /// </summary>
        public bool HaltPreviousVersionServices(int timeoutSeconds)
        {
            string registryRoot = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalUpgradeFromRegKey");
            if (string.IsNullOrWhiteSpace(registryRoot))
            {
                InstallerUtil.GlobalLog.LogInfo("Registry key for previous version was not found. No services were halted.");
                return true;
            }

            var store = new ServiceInformationStore(registryRoot);

            // If the earlier records were not written by a successful InstallRegisteredServices,
            // the method logs the skip and returns true.
            if (!IsServiceMetadataManaged(store))
            {
                InstallerUtil.GlobalLog.LogInfo("Previous version of service metadata was not generated by ServiceManager. No services were halted.");
                return true;
            }

            var services = store.GetServiceInformation().ToList();
            // Shutdown order, so each service is disabled and stopped before the services it
            // depends on.
            services.SortForShutdown();
            foreach (var service in services)
            {
                var serviceHandler = GetServiceHandler(service);
                serviceHandler.Disable();
                serviceHandler.Stop(timeoutSeconds);
            }

            return true;
        }

        /// <summary>
        /// Callers get a read-only copy, so they cannot change the shared static list. Sorting,
        /// when requested, reorders the shared list itself, and the order stays until another
        /// registration is added.
        /// </summary>
        public static IEnumerable<ServiceInformation> GetRegisteredServices(bool sorted)
        {
            if (sorted)
            {
                SortRegisteredServiceList();
            }

            var list = new List<ServiceInformation>();

            foreach (var service in RegisteredServices)
            {
                list.Add(service);
            }

            return list.AsReadOnly();
        }

        /// <summary>
        /// The sorted flag is left unchanged. That does no harm, because an empty list has no order
        /// and the next registration resets the flag.
        /// </summary>
        public void ClearRegisteredServices()
        {
            RegisteredServices.Clear();
        }

        /// <summary>
        /// The RegistryRoot getter runs before the try in the store overload, so an unset root
        /// still throws instead of returning false.
        /// </summary>
        public bool IsServiceMetadataManaged()
        {
            return IsServiceMetadataManaged(RegistryRoot);
        }

        /// <summary>
        /// Returns false and logs an info line when the store is not managed. Every caller then
        /// returns true, so a skipped operation counts as success.
        /// </summary>
        public bool ManagedServiceGuard(string operation)
        {
            var isManaged = this.IsServiceMetadataManaged();
            if (!isManaged)
            {
                InstallerUtil.GlobalLog.LogInfo(string.Format("Operation {0} will not be performed because the installed service metadata is not managed.", operation));
            }

            return isManaged;
        }

        private static bool IsServiceMetadataManaged(string registryRoot)
        {
            return IsServiceMetadataManaged(new ServiceInformationStore(registryRoot));
        }

        /// <summary>
        /// An InvalidOperationException from reading the flag is treated as not managed; other
        /// exceptions propagate.
        /// </summary>
        private static bool IsServiceMetadataManaged(ServiceInformationStore store)
        {
            try
            {
                return store.GetServiceManagerFlag();
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Duplicates are silently ignored, so the first registration of a name wins.
        /// RegistrationIndex is 1-based and keeps insertion order, so three registrations give
        /// indices 1, 2 and 3.
        /// </summary>
        private void AddServiceRegistration(ServiceInformation information)
        {
            if (IsServiceRegistered(information))
            {
                return;
            }

            ValidateServiceInformation(information);

            information.RegistrationIndex = RegisteredServices.Count + 1;

            RegisteredServices.Add(information);

            _isRegisteredServiceListSorted = false;
        }

        /// <summary>
        /// Only the startup type is checked; name and executable are passed to the
        /// ServiceInformation constructor unchecked here.
        /// </summary>
        private void ValidateServiceInformation(ServiceInformation information)
        {
            if (information == null)
            {
                throw new ArgumentNullException("information");
            }

            if (string.IsNullOrWhiteSpace(information.StartupType))
            {
                throw new ArgumentException("Service must have a startup type.");
            }
        }

        private static bool IsServiceRegistered(ServiceInformation serviceInformation)
        {
            return RegisteredServices.Any(s => s.Name.Equals(serviceInformation.Name, StringComparison.OrdinalIgnoreCase));
        }

        private static ServiceInformation GetRegisteredService(string serviceName)
        {
            return RegisteredServices.SingleOrDefault(registered => registered.Name.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The flag lets repeated visits reuse the sorted order without sorting again, until an add
        /// resets it.
        /// </summary>
        private static void SortRegisteredServiceList()
        {
            if (_isRegisteredServiceListSorted)
            {
                return;
            }

            RegisteredServices.SortForStartup();
            _isRegisteredServiceListSorted = true;
        }

        /// <summary>
        /// Sorts the shared list first, so visitors always see startup order. Each service's
        /// exception is caught, logged at Error or Warning level depending on logError, and
        /// recorded as a false result, so the remaining services are still visited.
        /// </summary>
        private static bool VisitRegisteredServices(Action<ServiceInformation> visitor, string errorFormat = null, bool logError = false)
        {
            var result = true;
            SortRegisteredServiceList();
            foreach (var registeredService in RegisteredServices)
            {
                var currentRegisteredService = registeredService;

                try
                {
                    visitor(currentRegisteredService);
                }
                catch (Exception ex)
                {
                    var errorLevel = logError ? InstallerUtil.GlobalLog.LogLevel.Error : InstallerUtil.GlobalLog.LogLevel.Warning;
                    var errorMessage = errorFormat ?? "Processing registered service: {0}";
                    InstallerUtil.GlobalLog.Log(errorLevel, ex, errorMessage, currentRegisteredService.Name);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Handler construction happens inside the visitor, so an unknown registration type is
        /// caught and logged like any other per-service failure.
        /// </summary>
        private bool VisitRegisteredServiceHandlers(Action<IServiceHandler> visitor, string errorFormat = null, bool logError = false)
        {
            return VisitRegisteredServices(
                service =>
                {
                    var serviceHandler = GetServiceHandler(service);
                    visitor(serviceHandler);
                },
                errorFormat, logError);
        }

        /// <summary>
        /// Visit the installed services
        /// </summary>
        /// <param name="startupOrder">Optional ordering when invoking visitor.
        ///  If true, visitor order will be in service startup order.
        ///  If false, invoke in reverse startup order.</param>
        private bool VisitInstalledServices(bool startupOrder, Action<ServiceInformation> visitor, string errorFormat = null, bool logError = false)
        {
            // Records come from the store, not the in-memory list, so this works in a process that
            // registered nothing.
            var result = true;

            var store = new ServiceInformationStore(RegistryRoot);
            var serviceList = new List<ServiceInformation>(store.GetServiceInformation());
            
            // Sorts into startup order first; Reverse then gives shutdown order for the false
            // case.
            serviceList.SortForStartup(); 

            if (!startupOrder)
            {
                serviceList.Reverse();
            }

            foreach (var serviceInformation in serviceList)
            {
                var currentService = serviceInformation;

                try
                {
                    visitor(currentService);
                }
                catch (Exception ex)
                {
                    var errorLevel = logError ? InstallerUtil.GlobalLog.LogLevel.Error : InstallerUtil.GlobalLog.LogLevel.Warning;
                    var errorMessage = errorFormat ?? "Processing installed service: {0}";
                    InstallerUtil.GlobalLog.Log(errorLevel, ex, errorMessage, currentService.Name);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Pauses before every operation except the first, so three services with a 0.5 s delay
        /// give two pauses, 1 s in total. The flag is cleared before the handler is built, so a
        /// failing service still causes the next pause.
        /// </summary>
        private bool VisitInstalledServiceHandlers(bool startupOrder, Action<IServiceHandler> visitor, string errorFormat = null, bool logError = false)
        {
            var isFirstOperation = true;
            return VisitInstalledServices(startupOrder,
                service =>
                {
                    if (!isFirstOperation)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(_serviceOperationDelaySeconds));
                    }

                    isFirstOperation = false;

                    var serviceHandler = GetServiceHandler(service);
                    visitor(serviceHandler);
                },
                errorFormat, logError);
        }

        /// <summary>
        /// Builds a new store for each handler from the current RegistryRoot, whatever store the
        /// ServiceInformation came from.
        /// </summary>
        private IServiceHandler GetServiceHandler(ServiceInformation serviceInformation)
        {
            var store = new ServiceInformationStore(RegistryRoot);

            switch (serviceInformation.RegistrationType)
            {
                case RegistrationType.SelfRegister:
                    return new SelfRegisteringServiceHandler(serviceInformation, store, _formatter);
                case RegistrationType.DotNet:
                    return new DotNetServiceHandler(serviceInformation, store, _formatter);
                case RegistrationType.Custom:
                    return new CustomServiceHandler(serviceInformation, store, _formatter);
                default:
                    // The exception is caught by the visit and wrapper methods and logged as a
                    // failure for that service.
                    throw new ArgumentOutOfRangeException("serviceInformation", string.Format("Unknown registration type: {0}.", serviceInformation.RegistrationType));
            }
        }

        /// <summary>
        /// Splits on '/' and drops empty pieces, so "A//B/" gives "A" and "B". Entries that are
        /// only spaces are kept, and null or blank input gives an empty array.
        /// </summary>
        private static string[] ParseServiceList(string serviceNameListInput)
        {
            if (string.IsNullOrWhiteSpace(serviceNameListInput))
            {
                return new string[0];
            }

            var serviceNames = serviceNameListInput.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return serviceNames;
        }

        /// <summary>
        /// Logs any exception as a warning with the given format and arguments and returns false
        /// instead of rethrowing, which lets the list-driven loops continue.
        /// </summary>
        private static bool SafeActionWrapper(Action action, string errorFormat, params object[] errorArgs)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Warning, ex, errorFormat, errorArgs);
                return false;
            }
        }

        private static void LogAction(string msg)
        {
            InstallerUtil.GlobalLog.Log("ServiceManager", InstallerUtil.GlobalLog.LogLevel.Information, msg);
        }

        private static void LogWarning(string msg)
        {
            InstallerUtil.GlobalLog.Log("ServiceManager", InstallerUtil.GlobalLog.LogLevel.Warning, msg);
        }

        private static void LogError(string msg)
        {
            InstallerUtil.GlobalLog.Log("ServiceManager", InstallerUtil.GlobalLog.LogLevel.Error, msg);
        }
    }
}
