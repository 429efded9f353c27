using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    /// <summary>
    /// Extension helpers used by the service handlers and the metadata store: typed registry reads,
    /// conditional registry writes, startup ordering and access to a global property store.
    /// </summary>
    public static class ServiceExtensionMethods
    {
        /// <summary>
        /// Retrieves a value by name from the registry key, or a default value if the key is not set or conversion failed.
        /// </summary>
        /// <typeparam name="T">Desired return type.</typeparam>
        /// <param name="key">Registry key to query.</param>
        /// <param name="name">Name of the value to receive.</param>
        /// <param name="defaultValue">Value to use if the key is not set or another error occurred.</param>
        /// <returns>A value of the desired type, or the default value.</returns>
        public static T GetValue<T>(this RegistryKey key, string name, T defaultValue)
        {
            // Only cast and format failures fall back to the default. A null key still throws
            // ArgumentNullException. An OverflowException from Convert.ChangeType, such as a
            // stored long too large for int, also reaches the caller.
            try
            {
                return key.GetValue<T>(name);
            }
            catch (InvalidCastException)
            {
            }
            catch (FormatException)
            {
            }
           
            return defaultValue;
        }

        /// <summary>
        /// Retrieves a value by name from the registry key.
        /// </summary>
        /// <typeparam name="T">Desired return type</typeparam>
        /// <param name="key">Registry key to query</param>
        /// <param name="name">Name of the value to receive</param>
        /// <returns>A value of the desired type.</returns>
        /// <exception cref="ArgumentNullException">If the registry key is null.</exception>
        /// <exception cref="InvalidCastException">If the conversion to the desired type fails.</exception>
        public static T GetValue<T>(this RegistryKey key, string name)
        {
            if(key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            var value = key.GetValue(name);
            if (value == null)
            {
                // A missing value is reported as InvalidCastException so that the defaulting
                // overload above catches it and returns its default.
                throw new InvalidCastException($"Value '{name}' for registry key {key} is not set.");
            }

            // Convert.ChangeType needs an IConvertible value when the target type differs from the
            // stored one. A REG_MULTI_SZ string array or REG_BINARY byte array read as another
            // type therefore throws InvalidCastException.
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Retrieves a value by name from the registry key.
        /// </summary>
        /// <param name="key">Registry key to query</param>
        /// <param name="name">Name of the value to receive</param>
        /// <returns>A string representation of the value, or null if the value is not set.</returns>
        /// <exception cref="ArgumentNullException">If the registry key is null.</exception>
        public static string GetValue(this RegistryKey key, string name)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            return key.GetValue(name)?.ToString();
        }

        /// <summary>
        /// Retrieves the name of a registry key, maintains only the final path element (name of the key itself).
        /// </summary>
        /// <param name="key">Registry key to query.</param>
        /// <returns>The localpath name of the registry key.</returns>
        /// <exception cref="ArgumentNullException">If the registry key is null.</exception>
        public static string GetLocalName(this RegistryKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // "HKEY_LOCAL_MACHINE\Root\ServiceMetadata\Foo" gives "Foo". A name with no backslash
            // makes LastIndexOf return -1, and the whole name is returned.
            return key.Name.Substring(key.Name.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Sets a value on the registry key if the value isn't null.
        /// </summary>
        /// <param name="key">Registry key to receiver the value.</param>
        /// <param name="name">Name of the setting to set.</param>
        /// <param name="value">Value to set.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void SetValueIfPresent(this RegistryKey key, string name, object value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // Through this helper a value name is always required. Writing the key's unnamed
            // default value needs RegistryKey.SetValue directly.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Null means "not set". An existing registry value is left untouched rather than
            // deleted, so an earlier value survives.
            if (value == null)
            {
                return;
            }

            key.SetValue(name, value);
        }

        /// <summary>
        /// Sets a value on the registry key if the value is larger than the specified cut off value.
        /// </summary>
        /// <param name="key">Registry key to receiver the value.</param>
        /// <param name="name">Name of the setting to set.</param>
        /// <param name="value">Value to set.</param>
        /// <param name="cutOffValue">Cut off value. If the value is lesser than this value, the set is skipped.</param>
        /// <exception cref="ArgumentNullException">If key or name is null or empty.</exception>
        public static void SetValueIfPresent(this RegistryKey key, string name, int value,
            int cutOffValue = 0)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // The comparison is inclusive. With the default cutOffValue of 0, a value of 0 or any
            // negative number is skipped, and 1 is written.
            if (value <= cutOffValue)
            {
                return;
            }

            key.SetValue(name, value);
        }

        /// <summary>
        /// Sorts the service informtion collectio, using the ServiceInformationStartupComparer class.
        /// </summary>
        /// <param name="services">List of service information to sort.</param>
        /// <exception cref="ArgumentNullException">If services is null.</exception>
        public static void SortForStartup(this List<ServiceInformation> services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // List.Sort is not stable, so services the comparer reports as equal may end up in any
            // relative order.
            services.Sort(new ServiceInformationStartupComparer());
        }

        /// <summary>
        /// Sorts the service information collection in the reverse order as the startup phase,
        /// using the ServiceInformationStartupComparer class.
        /// </summary>
        /// <param name="services">List of service information to sort.</param>
        /// <exception cref="ArgumentNullException">If services is null.</exception>
        public static void SortForShutdown(this List<ServiceInformation> services)
        {
            SortForStartup(services);
            // Shutdown order is the exact reverse of startup order, so dependents stop before the
            // services they depend on.
            services.Reverse();
        }

        /// <summary>
        /// Gets a globally stored value from the app domain. If the key is not set, or if the
        /// current value can't be converted to the desired type, the default value is returned
        /// instead.
        /// </summary>
        /// <typeparam name="T">Type of the value to retrieve.</typeparam>
        /// <param name="domain">AppDomain to retrieve from.</param>
        /// <param name="key">Key to retrieve for.</param>
        /// <param name="defaultValue">Value to use if the key is not set.</param>
        /// <returns>Global value for the specified key, or the default value.</returns>
        public static T GetGlobalProperty<T>(this AppDomain domain, string key, T defaultValue = default(T))
        {
            if (domain == null)
            {
                domain = AppDomain.CurrentDomain;
            }

            var value = defaultValue;

            // If nothing of type Func<string, object> is stored under this name, the as-cast
            // yields null and the default is returned.
            var retrieveFunction = domain.GetData("PM_INST_GET_GLOBAL") as Func<string, object>;
            var retrievedValue = retrieveFunction?.Invoke(key);
            // The pattern match avoids a conversion when the stored object already has the
            // requested type. It also covers types that are not IConvertible.
            if (retrievedValue is T result)
            {
                value = result;
            }
            else if (retrievedValue != null)
            {
                try
                {
                    // A stored string "30" converts to int 30. A stored "abc" throws
                    // FormatException and falls back to the default below.
                    value = (T)Convert.ChangeType(retrievedValue, typeof(T));
                }
                catch
                {
                    // Suppress exceptions from converting value to requested type and
                    // use default.
                    GlobalLog
                        .LogInfo($"GlobalPropertyStore: could not convert value for property '{key}'='{retrievedValue}' to requested type: {typeof(T).FullName}");
                    value = defaultValue;
                }
            }

            return value;
        }

        /// <summary>
        /// Determines if service 'me' has a registered dependency on service 'other'.
        /// If the 'me' service has no dependencies, or if the service 'other' is not a
        /// dependency, the result is false.
        /// </summary>
        /// <param name="me">The service to check dependencies for.</param>
        /// <param name="other">The service to check if 'me' has a dependency on.</param>
        /// <returns>True if 'me' is dependent on 'other'. False otherwise.</returns>
        /// <exception cref="ArgumentNullException">If one of the information objects is null.</exception>
        public static bool DependsOn(this ServiceInformation me, ServiceInformation other)
        {
            if (me == null)
            {
                throw new ArgumentNullException(nameof(me));
            }

            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // Contains on the array is an ordinal, case-sensitive match, while the OS service
            // lookup in ServiceHandlerBase ignores case.
            if (me.Dependencies == null || me.Dependencies.Length == 0)
            {
                return false;
            }

            return me.Dependencies.Contains(other.Name);
        }

        /// <summary>
        /// Checks if the service has an installer dependency.
        /// </summary>
        /// <param name="service">Service information to check.</param>
        /// <returns>Installer dependency ID if the service has one, otherwise 0.</returns>
        /// <exception cref="ArgumentNullException">If service is null.</exception>
        public static int GetInstallerDependency(this ServiceInformation service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            // Numeric dependency entries are treated as installer ids rather than service names.
            var installerId = 0;
            // ReSharper disable once InvertIf
            if (service.Dependencies?.Length > 0)
            {
                // TryParse writes installerId on every attempt, and a failed parse sets it to 0.
                // After FirstOrDefault it holds the first numeric entry, so {"Tcpip", "7"} gives
                // 7.
                var dependency = service.Dependencies.FirstOrDefault(d => int.TryParse(d, out installerId));
                if (dependency == null)
                {
                    installerId = 0;
                }
            }

            return installerId;
        }
    }
}
