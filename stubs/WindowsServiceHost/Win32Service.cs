// Stand-in for System.Management with WMI's Win32_Service class, which these machines lack (Mono's own
// System.Management throws NotImplementedException). It works on the stand-in's service database.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WindowsServiceHost;

namespace System.Management
{
    public class ManagementPath
    {
        /// <param name="path">Win32_Service.Name='name', with '\' and ''' escaped by '\'.</param>
        public ManagementPath(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public class ManagementObject : IDisposable
    {
        private static readonly string[] StartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };
        private readonly string _name;

        public ManagementObject(ManagementPath path)
        {
            // Accepts only a Win32_Service path keyed by Name, whereas System.Management binds any
            // WMI class path.
            var match = Regex.Match(path.Path, @"^Win32_Service\.Name='((?:[^'\\]|\\.)*)'$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException($"Invalid object path: {path.Path}");
            }

            _name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
        }

        internal bool Exists => ServiceDatabase.GetValue(_name, "ServiceName") != null;

        /// <summary>
        /// Only StartMode and StartName are readable. Other names throw ArgumentException, and a
        /// missing service throws InvalidOperationException, where WMI throws ManagementException.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                switch (propertyName.ToLowerInvariant())
                {
                    case "startmode":
                        return StartModes[(int)ServiceDatabase.GetValue(Resolve(), "Start")];
                    case "startname":
                        return ServiceDatabase.GetValue(Resolve(), "ObjectName");
                    default:
                        throw new ArgumentException($"Not found: {propertyName}");
                }
            }
        }

        /// <returns>0 on success, as Win32_Service's methods return; 21 for an invalid parameter.</returns>
        public object InvokeMethod(string methodName, object[] args)
        {
            var service = Resolve();
            switch (methodName)
            {
                case "ChangeStartMode":
                    var start = Array.IndexOf(new[] { "Boot", "System", "Automatic", "Manual", "Disabled" }, args[0]);
                    if (start < 0)
                    {
                        return 21;
                    }

                    ServiceDatabase.SetValue(service, "Start", start);
                    return 0;
                // Applies only StartName (args[6]) and ignores the other Change parameters, such
                // as DisplayName, PathName and StartPassword.
                case "Change":
                    if (args[6] != null)
                    {
                        ServiceDatabase.SetValue(service, "ObjectName", args[6]);
                    }

                    return 0;
                default:
                    throw new ArgumentException($"Method not found: {methodName}");
            }
        }

        public void Dispose()
        {
        }

        private string Resolve()
        {
            return (string)ServiceDatabase.GetValue(_name, "ServiceName")
                ?? throw new InvalidOperationException($"Not found: Win32_Service.Name='{_name}'");
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            _query = query;
        }

        /// <summary>
        /// Runs "select ... from Win32_Service where name = 'name'".
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            var match = Regex.Match(_query.QueryString, @"^select .+ from Win32_Service where name = ('(?:[^'\\]|\\.)*')$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException($"Invalid query: {_query.QueryString}");
            }

            var service = new ManagementObject(new ManagementPath("Win32_Service.Name=" + match.Groups[1].Value));
            return service.Exists ? new[] { service } : new ManagementObject[0];
        }

        public void Dispose()
        {
        }
    }
}
