namespace Installer.InstallTools
{
    /// <summary>
    /// Defines the interface that service handlers should implement
    /// to be compatible with the service manager.
    /// </summary>
    public interface IServiceHandler
    {
        /// <summary>
        /// Information about the underlying service.
        /// </summary>
        ServiceInformation Service { get; }

        /// <summary>
        /// Registers and sets up the service, and updates metadata in the store.
        /// If the service is already registered, the metadata is updated regardless.
        /// </summary>
        void Install();

        /// <summary>
        /// Un-registers the service and deletes any metadata about this service from
        /// the store.
        /// </summary>
        void Uninstall();

        /// <summary>
        /// Starts the service and performs actions according to the the service metadata.
        /// Will return after the timeout has expired, even if the service did not enter the
        /// target status.
        /// </summary>
        void Start(int timeoutSeconds);

        /// <summary>
        /// Stops the service. Will return after the timeout has expired, even if the service
        /// did not enter the target status.
        /// </summary>
        void Stop(int timeoutSeconds);

        /// <summary>
        /// Restarts the service, by calling Stop followed by Start.
        /// If the service is stopped, Stop is skipped and Start is peformed.
        /// </summary>
        void Restart(int timeoutSeconds);
        
        /// <summary>
        /// Checks if the service is running.
        /// </summary>
        /// <returns>True if the service is running, otherwise false.</returns>
        bool IsRunning();
        
        /// <summary>
        /// Sets the service startup type to the value retrieved from service/registry metadata.
        /// </summary>
        void Enable();
        
        /// <summary>
        /// Sets the service startup type to 'disabled'.
        /// </summary>
        void Disable();

        /// <summary>
        /// Determines if the service is already registered with the OS.
        /// </summary>
        /// <returns></returns>
        bool Exists();

        /// <summary>
        /// Checks if the service startup type is set to some of the auto-start types.
        /// </summary>
        /// <returns>True if the service is set to auto start, otherwise false.</returns>
        bool AutoStart();

        /// <summary>
        /// Sets the service to run with the specified user account and password.
        /// </summary>
        /// <remarks>
        /// Does not check if the user has perviously logged on to the computer,
        /// meaning the service may fail to start if the user profile is corrupt
        /// or non existent.
        /// </remarks>
        /// <param name="account">User account to assign to the service.</param>
        /// <param name="password">Password for user account.</param>
        /// <exception cref="System.InvalidOperationException">If the operation failed.</exception>
        void SetServiceUserAccount(string account, string password);
    }
}
