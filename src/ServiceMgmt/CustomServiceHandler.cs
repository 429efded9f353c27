namespace Installer.InstallTools
{
    /// <summary>
    /// Handles a service with its own register and unregister commands.
    /// </summary>
    public class CustomServiceHandler : ServiceHandlerBase
    {
        public CustomServiceHandler(ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter)
            : base(information, store, formatter)
        {
        }

        protected override void PerformRegistration()
        {
            var parsedCommand = ServiceController.ParseServiceCommand(Service.RegisterCommand);
            RunRegistrationCommand(parsedCommand.Item1, parsedCommand.Item2);
        }
    }
}
