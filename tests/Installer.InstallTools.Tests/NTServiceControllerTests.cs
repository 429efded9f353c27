/*
 * Tests NTServiceController against services that each test first creates with RunSc. The tests
 * cover lookup by name or display name, registration, start and stop with timeouts, startup types,
 * removal through stored unregister commands, the log-on account and SQL Server Agent handling.
 * The start, stop, startup-change and removal calls are expected to return an empty string on
 * success and a non-empty message on failure. Self-registration instead returns "True".
 */
using System;
using System.IO;
using Xunit;

namespace Installer.InstallTools.Tests
{
    public class NTServiceControllerTests : ServiceTestBase
    {
        private readonly NTServiceController _controller = new NTServiceController();

        [Fact]
        public void ServiceExists_ByNameOrDisplayName_AndServicesMatchByRegex()
        {
            RunSc("create FindMe binPath= x DisplayName= \"Find Me Please\"");
            RunSc("create Other binPath= x");

            // Both lookups ignore case: "findme" matches the name FindMe. The padded " Find Me
            // Please " matches the display name, so the input is expected to be trimmed.
            Assert.True(_controller.ServiceExists("findme"));
            Assert.True(_controller.ServiceExists(" Find Me Please "));
            Assert.False(_controller.ServiceExists("Missing"));
            // Only FindMe matches "^find", and it comes back with its case as created, not
            // lower-cased.
            Assert.Equal(new[] { "FindMe" }, _controller.GetServicesMatchingRegex("^find"));
        }

        [Fact]
        public void Register_RunsTheCommand_UnlessTheServiceExists()
        {
            Assert.Equal("True", _controller.SelfRegisterService("SelfRegService", SelfRegService, "-Service", true));
            Assert.True(Installed("SelfRegService"));
            // Registering a service that already exists does not give "True". The message is
            // expected to end with the service's name.
            var again = _controller.SelfRegisterService("SelfRegService", SelfRegService, "-Service", true);
            Assert.NotEqual("True", again);
            Assert.EndsWith("SelfRegService", again);

            Assert.Equal("True", _controller.RegisterServiceIfNotExists("SelfRegService", "/missing/program", ""));
            Assert.Equal("True", _controller.RegisterServiceIfNotExists("Other", Sc, "create Other binPath= x"));
            Assert.True(Installed("Other"));
            Assert.Equal("False", _controller.RegisterServiceIfNotExists("Another", "/missing/program", ""));
        }

        [Fact]
        public void StartStopAndRestartWithTimeout_ReturnEmptyOnSuccess()
        {
            RunSc("create RunMe binPath= x");

            Assert.Equal("", _controller.StartServiceWithTimeout("RunMe", 5));
            Assert.True(Running("RunMe"));
            Assert.Equal("", _controller.StopServiceWithTimeout("RunMe", 5));
            Assert.False(Running("RunMe"));
            // Restarting a stopped service starts it, and restarting a running one leaves it
            // running; both return "".
            Assert.Equal("", _controller.RestartServiceWithTimeout("RunMe", 5));
            Assert.True(Running("RunMe"));
            Assert.Equal("", _controller.RestartServiceWithTimeout("RunMe", 5));
            Assert.True(Running("RunMe"));

            _controller.StopServiceWithTimeout("RunMe", 5);
            // RunMe was stopped just before this, so the regex start must be what makes it run
            // again.
            Assert.Equal("", _controller.StartServicesMatchingRegexWithTimeout("^run", 5));
            Assert.True(Running("RunMe"));
            Assert.NotEqual("", _controller.StartServiceWithTimeout("Missing", 5));
            Assert.NotEqual("", _controller.StopServiceWithTimeout("Missing", 5));
        }

        [Fact]
        public void StartupType_ChangesAndReadsThroughWmi()
        {
            RunSc("create Mode binPath= x");

            // The startup type is accepted in any case, and GetServiceStartUp reports it as "Auto"
            // or "Disabled". The Start value 4 equals ServiceDatabase.Disabled.
            Assert.Equal("", _controller.ChangeServiceStartUp("Mode", "AUTO"));
            Assert.Equal("Auto", _controller.GetServiceStartUp("Mode"));
            Assert.Equal("", _controller.ChangeServiceStartUp("Mode", "disabled"));
            Assert.Equal("Disabled", _controller.GetServiceStartUp("Mode"));
            Assert.Equal(4, ServiceValue("Mode", "Start"));
            // ConvertServiceStartupValue turns "manual" into "Manual" but gives null for "demand".
            // ServiceStartupType.GetStartupType, by contrast, takes both.
            Assert.Equal("Manual", NTServiceController.ConvertServiceStartupValue("manual"));
            Assert.Null(NTServiceController.ConvertServiceStartupValue("demand"));
            // An unknown startup type such as "sometimes" throws instead of returning a message.
            Assert.ThrowsAny<Exception>(() => _controller.ChangeServiceStartUp("Mode", "sometimes"));
        }

        [Fact]
        public void RemoveServicesFromMetadata_RunsEachStoredUnregisterCommand()
        {
            var manager = NewManager();
            manager.RegisterService("SelfRegService", SelfRegService, "AUTO", "", "");
            manager.RegisterDotNetService("DotNetSvc", SelfRegService, "AUTO", "", "", "", "");
            manager.InstallRegisteredServices();
            manager.StartInstalledServices(10);

            Assert.Equal("", _controller.RemoveServicesFromMetadata(RegistryRoot, RegistryRoot + @"\ServiceMetadata", 5));
            Assert.False(Installed("SelfRegService") || Installed("DotNetSvc"));
            // An unknown service under a valid root, or a root key that does not exist, each give
            // a non-empty message.
            Assert.NotEqual("", _controller.DeleteNTServiceFromRegistryMetadata(RegistryRoot, "Unknown"));
            Assert.NotEqual("", _controller.DeleteNTService(@"SOFTWARE\Missing", "DotNetSvc"));
        }

        [Fact]
        public void SetServiceLogOnAccount_ChangesTheAccount_AndWriteAccessFollowsToFalse()
        {
            RunSc("create Account binPath= x");

            // Spaces around the account are trimmed before it is stored as ObjectName.
            Assert.True(_controller.SetServiceLogOnAccount("Account", @" NT AUTHORITY\LocalService ", ""));
            Assert.Equal(@"NT AUTHORITY\LocalService", ServiceValue("Account", "ObjectName"));
            Assert.False(_controller.SetServiceLogOnAccount("Missing", "user", ""));
            Assert.False(_controller.CheckServiceWriteAccess("Account", Path.GetTempPath()));
        }

        [Fact]
        public void SqlServerAgent_IsCheckedSetToAutoStartStartedAndStopped()
        {
            RunSc("create SQLAgent$INST1 binPath= x");

            // The test creates SQLAgent$INST1 and expects "host\INST1" to find it; a bare "host"
            // with no instance finds nothing.
            Assert.True(_controller.SQLServer_CheckSQLAgent(@"host\INST1", "CheckOnly"));
            Assert.False(_controller.SQLServer_CheckSQLAgent("host", "CheckOnly"));
            // "SetAutoStart" is expected to set Start to 2, which equals
            // ServiceDatabase.AutoStart.
            Assert.True(_controller.SQLServer_CheckSQLAgent(@"host\INST1", "SetAutoStart"));
            Assert.Equal(2, ServiceValue("SQLAgent$INST1", "Start"));
            Assert.True(_controller.SQLServer_CheckSQLAgent(@"host\INST1", "Start"));
            Assert.True(Running("SQLAgent$INST1"));
            Assert.True(_controller.SQLServer_CheckSQLAgent(@"host\INST1", "Stop"));
            Assert.False(Running("SQLAgent$INST1"));
            Assert.False(_controller.SQLServer_CheckSQLAgent("host", "Start"));
        }
    }
}
