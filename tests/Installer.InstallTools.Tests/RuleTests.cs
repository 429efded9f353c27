/*
 * Checks the rules beneath the service tools. These are the startup comparer and shutdown sort,
 * the mapping of startup types to sc words, the metadata store's round trip and its reading of
 * legacy keys, the splitting of quoted service commands, typed global properties, and cases the
 * handlers refuse. RegistryRoot, Globals, NewManager and Sc come from ServiceTestBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Installer.InstallTools.Tests
{
    public class RuleTests : ServiceTestBase
    {
        /// <summary>
        /// The executable is always "/opt/&lt;name&gt;"; any trailing arguments become the
        /// service's dependency names.
        /// </summary>
        private static ServiceInformation Service(string name, string startupType = "AUTO", int index = 0, params string[] dependencies)
        {
            return new ServiceInformation(name, "/opt/" + name) { StartupType = startupType, RegistrationIndex = index, Dependencies = dependencies };
        }

        [Fact]
        public void StartupComparer_OrdersByDependencyInstallerDependencyDelayedAutoThenRegistration()
        {
            var comparer = new ServiceInformationStartupComparer();

            Assert.True(comparer.Compare(Service("a", "AUTO", 1, "b"), Service("b", "AUTO", 2)) > 0);
            Assert.True(comparer.Compare(Service("a", "AUTO", 2), Service("b", "AUTO", 1, "a")) < 0);
            // With dependency entries "10" and "20", a is still expected after b even though a
            // registers first.
            Assert.True(comparer.Compare(Service("a", "AUTO", 1, "10"), Service("b", "AUTO", 2, "20")) > 0);
            // A delayed start sorts after AUTO whatever the spelling ("DELAYED" or
            // "delayed-auto"), and this outranks the registration index.
            Assert.True(comparer.Compare(Service("a", "DELAYED", 1), Service("b", "AUTO", 2)) > 0);
            Assert.True(comparer.Compare(Service("a", "AUTO", 2), Service("b", "delayed-auto", 1)) < 0);
            Assert.True(comparer.Compare(Service("a", "AUTO", 1), Service("b", "MANUAL", 2)) < 0);
            // A registration index of 0 against 2 compares equal, so index 0 gives no order.
            Assert.Equal(0, comparer.Compare(Service("a", "AUTO", 0), Service("b", "AUTO", 2)));

            var services = new List<ServiceInformation> { Service("first", "AUTO", 1), Service("second", "AUTO", 2, "first") };
            // "second" depends on "first", so the shutdown sort stops the dependent one first.
            services.SortForShutdown();
            Assert.Equal(new[] { "second", "first" }, services.Select(s => s.Name));
        }

        [Fact]
        public void ServiceStartupType_MapsToServiceControlWords()
        {
            Assert.Equal("auto", ServiceStartupType.GetStartupType("Automatic"));
            Assert.Equal("delayed-auto", ServiceStartupType.GetStartupType("DELAYED"));
            Assert.Equal("demand", ServiceStartupType.GetStartupType("manual"));
            Assert.Equal("disabled", ServiceStartupType.GetStartupType("Disabled"));
            Assert.Null(ServiceStartupType.GetStartupType("boot"));
            // A null type gives null instead of throwing, because the switch tests the value after
            // a null-conditional upper-casing.
            Assert.Null(ServiceStartupType.GetStartupType(null));
        }

        [Fact]
        public void Store_RoundTripsServiceInformation_AndRemovesItIgnoringCase()
        {
            var store = new ServiceInformationStore(RegistryRoot);
            store.UpdateServiceInformation(new ServiceInformation("RoundTrip", "/opt/rt")
            {
                DisplayName = "Round Trip", Dependencies = new[] { "A", "B" }, RegistrationType = RegistrationType.Custom,
                RegisterCommandOptions = "-x", RestartSeconds = 5, RegistrationIndex = 3, UnregisterCommand = "\"/opt/rt\" -u",
            });

            var read = store.GetServiceInformation("RoundTrip");
            // Description was never set and reads back as "". StartupType was never set and reads
            // back as ServiceInformationStore.DefaultStartupType.
            Assert.Equal(new object[] { "RoundTrip", "/opt/rt", "Round Trip", "", ServiceInformationStore.DefaultStartupType, RegistrationType.Custom, "-x", 5, 3, "\"/opt/rt\" -u" },
                new object[] { read.Name, read.Executable, read.DisplayName, read.Description, read.StartupType, read.RegistrationType, read.RegisterCommandOptions, read.RestartSeconds, read.RegistrationIndex, read.UnregisterCommand });
            Assert.Equal(new[] { "A", "B" }, read.Dependencies);

            // Removal ignores case: "ROUNDTRIP" removes "RoundTrip".
            store.RemoveServiceInformation("ROUNDTRIP");
            Assert.Empty(store.GetServiceInformation());
        }

        [Fact]
        public void Store_ReadsLegacyMetadata_AndRefusesUnknownRegistrationType()
        {
            using (var metadata = Registry.LocalMachine.CreateSubKey(RegistryRoot + @"\ServiceMetadata"))
            {
                // A legacy key holds only an unregister command, with no name, executable or
                // registration type.
                using (var legacy = metadata.CreateSubKey("LegacySvc"))
                {
                    legacy.SetValue("UnregisterCommand", "\"/opt/legacy\" -UnregServer");
                }

                using (var unknown = metadata.CreateSubKey("UnknownSvc"))
                {
                    // The key's default value holds the service name, as the stored metadata does.
                    unknown.SetValue("", "UnknownSvc");
                    unknown.SetValue("Executable", "/opt/unknown");
                    unknown.SetValue("RegistrationType", "Telepathy");
                }
            }

            var store = new ServiceInformationStore(RegistryRoot);
            var information = store.GetServiceInformation("LegacySvc");
            // The name comes from the key itself, and it is compared lower-cased because the
            // service database notes that Mono lower-cases key names.
            Assert.Equal("legacysvc", information.Name.ToLowerInvariant());
            // The executable is taken as the quoted first part of the unregister command, with its
            // quotes kept. The type defaults to SelfRegister and the startup type to AUTO.
            Assert.Equal("\"/opt/legacy\"", information.Executable);
            Assert.Equal(RegistrationType.SelfRegister, information.RegistrationType);
            Assert.Equal("AUTO", information.StartupType);
            // An unknown registration type ("Telepathy") throws. So does reading from a root that
            // does not exist.
            Assert.Throws<InvalidOperationException>(() => store.GetServiceInformation("UnknownSvc"));
            Assert.Throws<InvalidOperationException>(() => new ServiceInformationStore(@"SOFTWARE\Missing").GetServiceInformation("LegacySvc"));
        }

        [Fact]
        public void ParseServiceCommand_SplitsTheQuotedCommand_AndRefusesOthers()
        {
            var controller = new NTServiceController();

            // The command splits after the closing quote. The program keeps its quotes, so a space
            // inside the path does not split it, and the rest keeps its leading space.
            Assert.Equal(Tuple.Create("\"/opt/my app\"", " -UnregServer"), controller.ParseServiceCommand("\"/opt/my app\" -UnregServer"));
            // A blank command throws ArgumentNullException; an unquoted program throws
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => controller.ParseServiceCommand(" "));
            Assert.Throws<ArgumentException>(() => controller.ParseServiceCommand("/opt/app -UnregServer"));
        }

        [Fact]
        public void GetGlobalProperty_ConvertsTheValue_OrGivesTheDefault()
        {
            Globals["count"] = "5";
            Globals["name"] = "five";

            // "5" converts to 5. "five" cannot become an int, so the default 7 comes back, as it
            // does for a missing key. A missing string without a default gives null.
            Assert.Equal(5, AppDomain.CurrentDomain.GetGlobalProperty<int>("count"));
            Assert.Equal(7, AppDomain.CurrentDomain.GetGlobalProperty("name", 7));
            Assert.Equal(7, AppDomain.CurrentDomain.GetGlobalProperty("missing", 7));
            Assert.Null(AppDomain.CurrentDomain.GetGlobalProperty<string>("missing"));
            Assert.Equal("fallback", AppDomain.CurrentDomain.GetGlobalProperty("missing", "fallback"));
        }

        [Fact]
        public void Handlers_RefuseMissingExecutable_MissingUnregisterCommand_AndUnknownStartupType()
        {
            var manager = NewManager();
            // The custom register command creates the service, so installing succeeds. Enabling
            // then fails on the unknown startup type "SOMETIMES", and removing fails because no
            // unregister command was given, so the service stays installed.
            manager.RegisterCustomService("NoUnregister", SelfRegService, "SOMETIMES", "", $"\"{Sc}\" create NoUnregister binPath= x", "", "", "");
            Assert.True(manager.InstallRegisteredServices());
            Assert.False(manager.EnableInstalledServices());
            Assert.False(manager.RemoveInstalledServices());
            Assert.True(Installed("NoUnregister"));

            manager.ClearRegisteredServices();
            // A missing executable makes installing fail, and nothing is created.
            manager.RegisterService("Ghost", "/missing/ghost", "AUTO", "", "");
            Assert.False(manager.InstallRegisteredServices());
            Assert.False(Installed("Ghost"));
        }
    }
}
