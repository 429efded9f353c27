/*
 * Gives each xunit test a fresh, isolated setup for exercising ServiceManager. The static
 * constructor points the Mono registry at a unique temporary directory and sets systemroot so the
 * Sc path resolves under the stubs folder. Each instance constructor then wipes the services and
 * vendor keys, recreates the product key, publishes the Globals lookup to the AppDomain and resets
 * ServiceManager's static state through reflection. Helpers build an initialized manager, install
 * three services, run sc, read registry values and capture console output. Parallelization is
 * disabled because every test shares this process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Installer.InstallerUtil;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.InstallTools.Tests
{
    /// <summary>
    /// Each test starts as a new install does: an empty service database and a product key, in a Mono
    /// registry of this run's own, with the sc.exe stand-in found through systemroot.
    /// </summary>
    public abstract class ServiceTestBase
    {
        protected const string RegistryRoot = @"SOFTWARE\TestVendor\TestProduct\1.0";
        protected const string Sc = @"%systemroot%\system32\sc.exe";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// Resolved from the assembly's RepositoryRoot metadata; Single throws if that entry is
        /// absent or appears twice.
        /// </summary>
        protected static readonly string SelfRegService = Path.GetFullPath(Path.Combine(
            typeof(ServiceTestBase).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "RepositoryRoot").Value,
            "stubs", "SelfRegService.sh"));

        /// <summary>
        /// Per-test values returned by the PM_INST_GET_GLOBAL function, which yields null for any
        /// name not present.
        /// </summary>
        protected readonly Dictionary<string, object> Globals = new Dictionary<string, object>();

        static ServiceTestBase()
        {
            // A new GUID per run keeps separate runs from sharing one registry directory.
            var registryPath = Path.Combine(Path.GetTempPath(), "installtools-tests-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryPath);
            // The whole registry directory is deleted recursively when the domain unloads.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(registryPath, true);
            // Sc expands %systemroot% to this directory, so it points at
            // stubs/sc/bin/system32/sc.exe.
            Environment.SetEnvironmentVariable("systemroot", Path.Combine(Path.GetDirectoryName(SelfRegService), "sc", "bin"));
        }

        protected ServiceTestBase()
        {
            // Passing false means a key that is already missing does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TestVendor", false);
            // Only the key's existence is needed, so the handle is disposed at once.
            Registry.LocalMachine.CreateSubKey(RegistryRoot).Dispose();
            AppDomain.CurrentDomain.SetData("PM_INST_GET_GLOBAL",
                new Func<string, object>(name => Globals.TryGetValue(name, out var value) ? value : null));

            // ServiceManager keeps its state for the installer's whole process.
            const BindingFlags staticField = BindingFlags.NonPublic | BindingFlags.Static;
            // These static fields are nulled so values set in one test cannot leak into the next.
            typeof(ServiceManager).GetField("_registryRoot", staticField).SetValue(null, null);
            typeof(ServiceManager).GetField("_formatter", staticField).SetValue(null, null);
            ((HashSet<string>)typeof(ServiceManager).GetField("InhibitedServiceDependencies", staticField).GetValue(null)).Clear();
            // The registered-service list is cleared through a throwaway instance, since that
            // state spans the process.
            new ServiceManager().ClearRegisteredServices();
            ServiceManager.SetServiceOperationDelay("0");
        }

        protected static ServiceManager NewManager()
        {
            var manager = new ServiceManager();
            manager.InitializeServiceManager(RegistryRoot, "TestVendor", "TestProduct");
            return manager;
        }

        /// <summary>
        /// Registers and installs a self-registering service, a .NET service that depends on it and a custom service.
        /// </summary>
        protected static ServiceManager InstallAll()
        {
            var manager = NewManager();
            manager.RegisterService("SelfRegService", SelfRegService, "AUTO", "", "");
            // Depends on SelfRegService, which is registered first.
            manager.RegisterDotNetService("DotNetSvc", SelfRegService, "DELAYED", "SelfRegService", "", "Dot Net", "Runs .NET");
            manager.RegisterCustomService("CustomSvc", SelfRegService, "MANUAL", "",
                $"\"{Sc}\" create CustomSvc binPath= custom.exe", $"\"{Sc}\" delete CustomSvc", "", "");
            manager.InstallRegisteredServices();
            return manager;
        }

        protected static void RunSc(string args)
        {
            Assert.True(new WinUtilities().RunExecutableWithExitCodeAndTimeout(Sc, args, 1, 60), "sc " + args);
        }

        protected static object ServiceValue(string service, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + service))
            {
                // Returns null when the service has no key or no such value.
                return key?.GetValue(name);
            }
        }

        protected static bool Installed(string service) => ServiceValue(service, "ServiceName") != null;

        /// <summary>
        /// A missing value casts to null and compares false; a non-integer value throws
        /// InvalidCastException.
        /// </summary>
        protected static bool Running(string service) => (int?)ServiceValue(service, "Running") == 1;

        protected static object MetadataValue(string service, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"{RegistryRoot}\ServiceMetadata\{service}"))
            {
                return key?.GetValue(name);
            }
        }

        protected static string CaptureLog(Action action)
        {
            // Console output is redirected for the whole process until it is restored.
            var original = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a throwing action cannot leave Console pointed at the
                // capture writer.
                Console.SetOut(original);
            }

            return log.ToString();
        }
    }
}
