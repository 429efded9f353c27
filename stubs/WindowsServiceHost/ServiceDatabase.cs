// Stand-in for the service database of Windows' service control manager, a host these machines lack.
// As on Windows, each service is a registry key under HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\<name>
// holding ImagePath, DisplayName, Description, Start, DelayedAutostart, DependOnService, ObjectName and the
// failure actions; beside them the stand-in keeps the name as created (Mono lower-cases key names) and the
// running state. Mono keeps its registry in files shared between processes and caches the values of an open
// key for its process, so each operation opens and disposes its key.
using System;
using System.Linq;
using Microsoft.Win32;

namespace WindowsServiceHost
{
    public static class ServiceDatabase
    {
        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        public const int AutoStart = 2;
        public const int DemandStart = 3;
        public const int Disabled = 4;

        /// <summary>
        /// Names of all services, as they were created.
        /// </summary>
        public static string[] GetServiceNames()
        {
            using (var services = Registry.LocalMachine.CreateSubKey(ServicesKey))
            {
                return services.GetSubKeyNames().Select(key => (string)GetValue(key, "ServiceName") ?? key).ToArray();
            }
        }

        /// <summary>
        /// Finds a service by its name or display name, ignoring case.
        /// </summary>
        /// <returns>The service name, or null if no service has that name.</returns>
        public static string Find(string nameOrDisplayName)
        {
            return GetServiceNames().FirstOrDefault(name =>
                string.Equals(name, nameOrDisplayName, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)GetValue(name, "DisplayName"), nameOrDisplayName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a value of a service; null if the service or the value does not exist.
        /// Looking up "ServiceName" finds a service by its name alone.
        /// </summary>
        public static object GetValue(string service, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + service))
            {
                return key?.GetValue(name);
            }
        }

        public static void SetValue(string service, string name, object value)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + service, true))
            {
                key.SetValue(name, value);
            }
        }

        public static void Create(string service, string imagePath)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + service))
            {
                key.SetValue("ServiceName", service);
                key.SetValue("ImagePath", imagePath);
                key.SetValue("DisplayName", service);
                key.SetValue("Start", DemandStart);
                key.SetValue("ObjectName", "LocalSystem");
            }
        }

        public static void Delete(string service)
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey, true))
            {
                // The key goes at once, even for a running service; Windows only marks such a
                // service for deletion until it stops.
                services.DeleteSubKeyTree(service);
            }
        }
    }
}
