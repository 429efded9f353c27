/*
 * Drives ServiceManager through the whole life of its services: registering them in memory,
 * installing them through the handlers, verifying, starting and stopping in dependency order,
 * enabling, disabling and halting, removing, setting the account, logging, halting a previous
 * version and the managed-metadata guard. The results are read back from the service database with
 * ServiceValue, from the stored metadata with MetadataValue, and through Running and Installed.
 * Most tests start from NewManager or InstallAll, which come from ServiceTestBase.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Installer.InstallTools.Tests
{
    public class ServiceManagerTests : ServiceTestBase
    {
        [Fact]
        public void SetUp_TakesRootAndFormatterFromGlobalProperties_AndPausesBetweenOperations()
        {
            // A plain ServiceManager takes its registry root and brand names from these globals.
            // The expected display names show the vendor formatter at work: "Acme Widget" comes
            // before the display name, or before the service name where none is given.
            Globals["globalBrandRegistryRoot"] = @"SOFTWARE\TestVendor\TestProduct";
            Globals["globalDisplayVersion"] = "1.0";
            Globals["globalBrandCompanyName"] = "Acme";
            Globals["globalBrandProductName"] = "Widget";
            var manager = new ServiceManager();
            manager.RegisterDotNetService("First", SelfRegService, "AUTO", "", "", "Worker", "");
            manager.RegisterDotNetService("Second", SelfRegService, "AUTO", "", "", "", "");

            Assert.True(manager.InstallRegisteredServices());
            Assert.Equal("Acme Widget Worker", ServiceValue("First", "DisplayName"));
            Assert.Equal("Acme Widget Second", ServiceValue("Second", "DisplayName"));
            // The metadata key's default value holds the service name.
            Assert.Equal("First", MetadataValue("First", ""));

            // With a one-second delay between operations, disabling the two installed services
            // must take at least one second.
            ServiceManager.SetServiceOperationDelay("1");
            var watch = Stopwatch.StartNew();
            Assert.True(manager.DisableInstalledServices());
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void Register_KeepsStartupOrderAndRestart_RefusesNoStartupType_AndClears()
        {
            var manager = NewManager();
            manager.RegisterDotNetService("DotNetSvc", SelfRegService, "AUTO", "SelfRegService", "", "", "");
            manager.RegisterService("SelfRegService", SelfRegService, "AUTO", "", "");
            manager.RegisterCustomService("CustomSvc", SelfRegService, "AUTO", "", "\"reg\"", "\"unreg\"", "", "");
            // The restart setting finds "DotNetSvc" even though the name is written in lower case.
            Assert.True(manager.SetServiceRestart("dotnetsvc", 30));

            var registered = ServiceManager.GetRegisteredServices(true);
            // GetRegisteredServices(true) returns startup order. DotNetSvc registers first but
            // depends on SelfRegService, so it follows it, and CustomSvc comes after both.
            Assert.Equal(new[] { "SelfRegService", "DotNetSvc", "CustomSvc" }, registered.Select(s => s.Name));
            Assert.Equal(30, registered.Single(s => s.Name == "DotNetSvc").RestartSeconds);
            // A blank startup type is refused when the service is registered, not later at
            // install.
            Assert.Throws<ArgumentException>(() => manager.RegisterService("NoStartup", SelfRegService, " ", "", ""));

            manager.ClearRegisteredServices();
            Assert.Empty(ServiceManager.GetRegisteredServices(false));
        }

        [Fact]
        public void InstallRegisteredServices_RegistersEachTypeWithItsSettingsAndMetadata()
        {
            // InhibitedSvc exists before the install so that the inhibited dependency names a real
            // service.
            RunSc("create InhibitedSvc binPath= x");
            var manager = NewManager();
            manager.RegisterService("SelfRegService", SelfRegService, "AUTO", "", "");
            manager.RegisterDotNetService("DotNetSvc", SelfRegService, "AUTO", "SelfRegService/10/MissingSvc/InhibitedSvc", "-opt", "Dot Net", "Runs \"quoted\" .NET");
            manager.RegisterCustomService("CustomSvc", SelfRegService, "MANUAL", "",
                $"\"{Sc}\" create CustomSvc binPath= custom.exe", $"\"{Sc}\" delete CustomSvc", "", "");
            manager.SetServiceRestart("DotNetSvc", 30);
            manager.InhibitServiceDependency("InhibitedSvc");

            Assert.True(manager.InstallRegisteredServices());

            Assert.Equal(SelfRegService, ServiceValue("SelfRegService", "ImagePath"));
            Assert.Equal($"\"{SelfRegService}\" -opt", ServiceValue("DotNetSvc", "ImagePath"));
            Assert.Equal(new[] { "SelfRegService" }, ServiceValue("DotNetSvc", "DependOnService"));
            // A restart of 30 seconds becomes "restart/30000/restart/30000//", with two restart
            // actions given in milliseconds.
            Assert.Equal("restart/30000/restart/30000//", ServiceValue("DotNetSvc", "FailureActions"));
            // The manager from NewManager prefixes "TestVendor TestProduct". The quotes in the
            // description survive the sc call unchanged.
            Assert.Equal("TestVendor TestProduct Dot Net", ServiceValue("DotNetSvc", "DisplayName"));
            Assert.Equal("Runs \"quoted\" .NET", ServiceValue("DotNetSvc", "Description"));
            // The custom register command is run as written, so its own binPath custom.exe becomes
            // the ImagePath.
            Assert.Equal("custom.exe", ServiceValue("CustomSvc", "ImagePath"));
            Assert.Equal("TestVendor TestProduct CustomSvc", ServiceValue("CustomSvc", "DisplayName"));
            Assert.Equal("SelfRegService/10/MissingSvc/InhibitedSvc", MetadataValue("DotNetSvc", "Dependencies"));
            Assert.Equal("Custom", MetadataValue("CustomSvc", "RegistrationType"));
            Assert.True(manager.IsServiceMetadataManaged());
        }

        [Fact]
        public void Verify_FindsRegisteredServices_AndChecksAutoStartOnesRun()
        {
            var manager = NewManager();
            manager.RegisterService("SelfRegService", SelfRegService, "AUTO", "", "");
            // Verifying before the install fails because the registered service does not exist
            // yet.
            Assert.False(manager.VerifyRegisteredServices());

            manager.InstallRegisteredServices();
            Assert.True(manager.VerifyRegisteredServices());
            Assert.True(manager.VerifyInstalledServices(false));
            // VerifyInstalledServices(true) also requires the auto-start services to run, so it
            // fails until SelfRegService is started.
            Assert.False(manager.VerifyInstalledServices(true));

            manager.StartService("SelfRegService", 10);
            Assert.True(manager.VerifyInstalledServices(true));
        }

        [Fact]
        public void StartAndStopInstalledServices_FollowDependencyOrder_AndStartAutoOnesOnly()
        {
            var manager = InstallAll();

            var log = CaptureLog(() => Assert.True(manager.StartInstalledServices(10)));
            Assert.True(Running("SelfRegService") && Running("DotNetSvc"));
            // CustomSvc is not auto-start in the InstallAll setup (its Start is 3 once enabled),
            // so starting installed services leaves it stopped.
            Assert.False(Running("CustomSvc"));
            Assert.True(log.IndexOf("Starting service: SelfRegService") < log.IndexOf("Starting service: DotNetSvc"));

            log = CaptureLog(() => Assert.True(manager.StopInstalledServices(10)));
            Assert.False(Running("SelfRegService") || Running("DotNetSvc"));
            Assert.True(log.IndexOf("Stopping service: DotNetSvc") < log.IndexOf("Stopping service: SelfRegService"));
        }

        [Fact]
        public void StartStopAndRemoveService_ActOnTheNamedServices()
        {
            var manager = InstallAll();

            // Several names may be given as one slash-separated list.
            Assert.True(manager.StartService("SelfRegService/DotNetSvc", 10));
            Assert.True(Running("SelfRegService") && Running("DotNetSvc"));
            Assert.True(manager.StopService("DotNetSvc", 10));
            Assert.False(Running("DotNetSvc"));
            Assert.True(Running("SelfRegService"));

            // Removing one service deletes it and its metadata and leaves the other services
            // installed.
            Assert.True(manager.RemoveService("SelfRegService", 10));
            Assert.False(Installed("SelfRegService"));
            Assert.Null(MetadataValue("SelfRegService", ""));
            Assert.True(Installed("DotNetSvc"));
        }

        [Fact]
        public void EnableDisableAndHalt_SetStartupTypes_AndHaltStops()
        {
            var manager = InstallAll();

            Assert.True(manager.EnableInstalledServices());
            // Enabling sets the Start and DelayedAutostart pairs from each startup type. The pair
            // 2,0 is auto, 2,1 is delayed-auto for DotNetSvc, and 3,0 is demand for CustomSvc.
            Assert.Equal(new object[] { 2, 0, 2, 1, 3, 0 }, new[] { "SelfRegService", "DotNetSvc", "CustomSvc" }
                .SelectMany(s => new[] { ServiceValue(s, "Start"), ServiceValue(s, "DelayedAutostart") }));

            Assert.True(manager.DisableInstalledServices());
            Assert.All(new[] { "SelfRegService", "DotNetSvc", "CustomSvc" }, s => Assert.Equal(4, ServiceValue(s, "Start")));

            manager.EnableInstalledServices();
            manager.StartInstalledServices(10);
            // Halting both disables (Start 4) and stops the running services.
            Assert.True(manager.HaltInstalledServices(10));
            Assert.Equal(4, ServiceValue("SelfRegService", "Start"));
            Assert.False(Running("SelfRegService") || Running("DotNetSvc"));
        }

        [Fact]
        public void RemoveInstalledServices_UnregistersEachType_AndMetadataCanBeRemovedAlone()
        {
            var manager = InstallAll();

            Assert.True(manager.RemoveInstalledServices());
            Assert.False(Installed("SelfRegService") || Installed("DotNetSvc") || Installed("CustomSvc"));
            Assert.Null(MetadataValue("DotNetSvc", ""));

            manager.InstallRegisteredServices();
            Assert.True(manager.RemoveServiceMetadata("DotNetSvc/CustomSvc"));
            Assert.Null(MetadataValue("DotNetSvc", ""));
            Assert.Equal("SelfRegService", MetadataValue("SelfRegService", ""));
            Assert.True(manager.RemoveAllServiceMetadata());
            Assert.Null(MetadataValue("SelfRegService", ""));
            Assert.True(Installed("SelfRegService"));
        }

        [Fact]
        public void SetServiceUserAccount_SetsAllInstalledOrTheListedServices()
        {
            var manager = InstallAll();

            // An empty service list sets the account on every installed service.
            Assert.True(manager.SetServiceUserAccount(@"NT AUTHORITY\LocalService", "", ""));
            Assert.Equal(@"NT AUTHORITY\LocalService", ServiceValue("CustomSvc", "ObjectName"));
            // A listed name sets only that service, so SelfRegService keeps the account set
            // before.
            Assert.True(manager.SetServiceUserAccount(@".\svc user", "secret", "DotNetSvc"));
            Assert.Equal(@".\svc user", ServiceValue("DotNetSvc", "ObjectName"));
            Assert.Equal(@"NT AUTHORITY\LocalService", ServiceValue("SelfRegService", "ObjectName"));
        }

        [Fact]
        public void LogServiceStatus_LogsRegisteredAndInstalledServices()
        {
            var manager = NewManager();
            manager.RegisterService("SelfRegService", SelfRegService, "AUTO", "", "");
            manager.InstallRegisteredServices();

            var log = CaptureLog(() => Assert.True(manager.LogServiceStatus()));
            Assert.Contains("Registered Service Status", log);
            Assert.Contains($"Installed Service Status ({RegistryRoot})", log);
            // The status line for the service appears exactly twice: once under registered
            // services and once under installed services.
            Assert.Equal(2, log.Split(new[] { "[SERVICE SelfRegService (SelfRegister) Startup:AUTO]" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void HaltPreviousVersionServices_HaltsServicesOfLegacyMetadata()
        {
            RunSc("create LegacySvc binPath= legacy.exe start= auto");
            new System.ServiceProcess.ServiceController("LegacySvc").Start();
            // The previous version's metadata sits under its own version key, is flagged as
            // managed by ServiceManager, and holds only an unregister command.
            using (var metadata = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TestVendor\TestProduct\0.9\ServiceMetadata"))
            using (var legacy = metadata.CreateSubKey("LegacySvc"))
            {
                metadata.SetValue("ServiceManager", true);
                legacy.SetValue("UnregisterCommand", "\"legacy.exe\" -UnregServer");
            }

            // This global points the manager at the previous version's root.
            Globals["globalUpgradeFromRegKey"] = @"SOFTWARE\TestVendor\TestProduct\0.9";

            // Halting the previous version's services must disable LegacySvc (Start 4) and stop
            // it, although this manager never registered it.
            Assert.True(NewManager().HaltPreviousVersionServices(10));
            Assert.Equal(4, ServiceValue("LegacySvc", "Start"));
            Assert.False(Running("LegacySvc"));
        }

        [Fact]
        public void Guard_LeavesServicesAlone_WhereMetadataIsNotManaged()
        {
            var manager = NewManager();
            manager.RegisterService("SelfRegService", SelfRegService, "AUTO", "", "");
            // Metadata counts as managed only once an install has written it.
            Assert.False(manager.IsServiceMetadataManaged());

            manager.InstallRegisteredServices();
            Assert.True(manager.ManagedServiceGuard("Test"));

            // Once the ServiceManager flag is cleared, the guard refuses. StartInstalledServices
            // still reports true but leaves the service stopped.
            new ServiceInformationStore(RegistryRoot).SetServiceManagerFlag(false);
            Assert.False(manager.ManagedServiceGuard("Test"));
            Assert.True(manager.StartInstalledServices(10));
            Assert.False(Running("SelfRegService"));
        }
    }
}
