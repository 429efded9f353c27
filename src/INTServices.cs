using System;
using System.Threading;
using System.ServiceProcess;
using System.Management;
using System.DirectoryServices;

namespace Installer.InstallTools
{
	/// <summary>
	/// NT service management operations.
	/// </summary>
	public interface I_NTServices
	{
		#region Services Installation

		/// <summary>
		/// Check a service exists.
		/// </summary>
		/// <param name="serviceName">Name of service.</param>
		/// <returns>Result of the operation.</returns>
		string ServiceExists(string serviceName);

		/// <summary>
		/// Delete a service from the NT Services.
		/// </summary>
		/// <returns>Result of the operation.</returns>
		string DeleteNTService(string companyName, string productName, string productVersion, string serviceName);

		/// <summary>
		/// Delete a service from the NT Services.
		/// </summary>
		/// <returns>Result of the operation.</returns>
		string DeleteNTService(string regkey, string serviceName);

		#endregion

		#region Services Management

		/// <summary>
		/// Change the start up type of a service.
		/// </summary>
		/// <param name="serviceName">Name of service.</param>
		/// <param name="StartupType">Startup Type (AUTOMATIC/MANUAL/DISABLED).</param>
		/// <returns>Result of the operation.</returns>
		string ChangeServiceStartUp(string serviceName, string StartupType);

		/// <summary>
		/// Stop a NT service with timeout check
		/// </summary>
		/// <param name="serviceName">Name of service to stop.</param>
		/// <param name="timeout">Timeout in milliseconds.</param>
		/// <returns>Result of the operation.</returns>
		string StopServiceWithTimeout(string serviceName, int timeout);

		/// <summary>
		/// Gets the service start up.
		/// </summary>
		/// <param name="serviceName">Name of service.</param>
		/// <returns>Startup result type.</returns>
		string GetServiceStartUp(string serviceName);

		/// <summary>
		/// Start a NT service with timeout check
		/// </summary>
		/// <param name="serviceName">Name of service to start.</param>
		/// <param name="timeout">Timeout in milliseconds.</param>
		/// <returns>Result of the operation.</returns>
		string StartServiceWithTimeout(string serviceName, int timeout);

		/// <summary>
		/// Tells whether the service's log-on account matches the expected one; the comparison rule
		/// is left to the implementation.
		/// </summary>
		bool CheckServiceLogOnAccount(string serviceName, string expectedLogOnAccount);

		/// <summary>
		/// Changes the account the service runs as, giving its password as well; the result says
		/// whether the change was made.
		/// </summary>
		bool SetServiceLogOnAccount(string serviceName, string logOnAccount, string password);

		#endregion
	}

}
