// Stand-in for System.ServiceProcess of the Windows service host, which these machines lack (Mono's own
// ServiceController throws NotImplementedException). It works on the stand-in's service database: starting
// and stopping a service only change the running state kept there.
using System.Linq;
using System.Threading;
using WindowsServiceHost;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only Stopped and Running exist here, while the .NET enum also has the pending and paused
    /// states.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        /// <param name="name">Service name or display name.</param>
        public ServiceController(string name)
        {
            _name = name;
        }

        public static ServiceController[] GetServices()
        {
            return ServiceDatabase.GetServiceNames().Select(name => new ServiceController(name)).ToArray();
        }

        public string ServiceName => Resolve();

        public string DisplayName => (string)ServiceDatabase.GetValue(Resolve(), "DisplayName");

        /// <summary>
        /// Reads the database afresh on every access, whereas .NET caches Status until Refresh is
        /// called.
        /// </summary>
        public ServiceControllerStatus Status =>
            (int?)ServiceDatabase.GetValue(Resolve(), "Running") == 1 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        /// <summary>
        /// The service becomes Running at once, with no StartPending state as Windows reports.
        /// </summary>
        public void Start()
        {
            var service = Resolve();
            if ((int?)ServiceDatabase.GetValue(service, "Start") == ServiceDatabase.Disabled)
            {
                throw new InvalidOperationException($"Cannot start service {service}: the service is disabled.");
            }

            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException($"Cannot start service {service}: the service is already running.");
            }

            ServiceDatabase.SetValue(service, "Running", 1);
        }

        /// <summary>
        /// Does not stop dependent services first, unlike .NET's Stop.
        /// </summary>
        public void Stop()
        {
            var service = Resolve();
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException($"Cannot stop service {service}: the service has not been started.");
            }

            ServiceDatabase.SetValue(service, "Running", 0);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }

                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private string Resolve()
        {
            return ServiceDatabase.Find(_name)
                ?? throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
        }
    }
}
