/*
 * Registers a service whose executable installs itself: registration runs the executable with
 * -Service plus any configured options, and the metadata records a matching -UnregServer command.
 * The display name and description steps do nothing.
 */
using System;
using System.Collections.Generic;

namespace Installer.InstallTools
{
    public class SelfRegisteringServiceHandler : ServiceHandlerBase
    {
        public SelfRegisteringServiceHandler(ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter)
            : base(information, store, formatter)
        {
        }

        protected override void PerformRegistration()
        {
            var arguments = GetRegistrationCommandArguments();
            RunRegistrationCommand(Service.Executable, arguments);
        }

        protected override void SetServiceMetadata()
        {
            // Quoting the path gives the form ParseServiceCommand splits at its last quote; it is
            // assigned before base.SetServiceMetadata runs.
            Service.UnregisterCommand = $"\"{Service.Executable}\" -UnregServer";

            base.SetServiceMetadata();
        }

        protected string GetRegistrationCommandArguments()
        {
            // Options of "  /x  " give "-Service /x"; blank or null options give just "-Service".
            List<string> arguments = new List<string> { "-Service" };

            if (!string.IsNullOrWhiteSpace(Service.RegisterCommandOptions))
            {
                arguments.Add(Service.RegisterCommandOptions.Trim());
            }

            return string.Join(" ", arguments);
        }

        protected override void SetDisplayName()
        {
            // Do nothing for registration - can be overridden if needed
        }

        protected override void SetDescription()
        {
            // Do nothing for registration - can be overridden if needed
        }
    }
}
