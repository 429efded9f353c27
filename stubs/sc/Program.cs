// Stand-in for Windows' sc.exe, the service control utility of a host these machines lack. It takes the
// `key= value` words that the library writes and changes the stand-in's service database:
//   sc create <name> binPath= <path> [start= ...] [DisplayName= ...] [depend= A/B] [obj= ...]
//   sc delete <name>
//   sc config <name> [start= auto|delayed-auto|demand|disabled] [DisplayName= ...] [depend= A/B] [obj= ...] [password= ...]
//   sc description <name> <text>
//   sc failure <name> reset= <seconds> actions= <list>
// Exit code 0 on success, else Windows' code: 1060 no such service, 1073 the service exists, 87 a bad parameter.
using System;
using System.Collections.Generic;
using WindowsServiceHost;

namespace ServiceControlUtility
{
    public static class Program
    {
        private const int Success = 0;
        private const int InvalidParameter = 87;
        private const int ServiceDoesNotExist = 1060;
        private const int ServiceExists = 1073;

        // start= word: Start and DelayedAutostart values.
        private static readonly Dictionary<string, int[]> StartTypes = new Dictionary<string, int[]>
        {
            { "auto", new[] { ServiceDatabase.AutoStart, 0 } },
            { "delayed-auto", new[] { ServiceDatabase.AutoStart, 1 } },
            { "demand", new[] { ServiceDatabase.DemandStart, 0 } },
            { "disabled", new[] { ServiceDatabase.Disabled, 0 } },
        };

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                return Fail(InvalidParameter, "usage: sc create|delete|config|description|failure <name> [key= value ...]");
            }

            var command = args[0].ToLowerInvariant();
            var service = args[1];
            var exists = ServiceDatabase.GetValue(service, "ServiceName") != null;
            if (command == "create" && exists)
            {
                return Fail(ServiceExists, $"The specified service already exists: {service}");
            }

            if (command != "create" && !exists)
            {
                return Fail(ServiceDoesNotExist, $"The specified service does not exist as an installed service: {service}");
            }

            switch (command)
            {
                case "delete":
                    ServiceDatabase.Delete(service);
                    break;
                case "description" when args.Length == 3:
                    ServiceDatabase.SetValue(service, "Description", args[2]);
                    break;
                case "create":
                case "config":
                case "failure":
                    var values = ParseOptions(args);
                    if (values == null || (command == "create") != values.ContainsKey("ImagePath"))
                    {
                        return Fail(InvalidParameter, "The parameter is incorrect.");
                    }

                    if (command == "create")
                    {
                        ServiceDatabase.Create(service, (string)values["ImagePath"]);
                    }

                    foreach (var value in values)
                    {
                        ServiceDatabase.SetValue(service, value.Key, value.Value);
                    }

                    break;
                default:
                    return Fail(InvalidParameter, "The parameter is incorrect.");
            }

            Console.WriteLine($"[SC] {args[0]} {service} SUCCESS");
            return Success;
        }

        /// <summary>
        /// Reads the `key= value` pairs after the service name into the registry values they set.
        /// </summary>
        /// <returns>The values to set, or null for an unknown key or value.</returns>
        private static Dictionary<string, object> ParseOptions(string[] args)
        {
            var values = new Dictionary<string, object>();
            for (var i = 2; i < args.Length; i += 2)
            {
                if (i + 1 == args.Length)
                {
                    return null;
                }

                var value = args[i + 1];
                switch (args[i].ToLowerInvariant())
                {
                    case "binpath=":
                        values["ImagePath"] = value;
                        break;
                    case "start=":
                        if (!StartTypes.TryGetValue(value.ToLowerInvariant(), out var start))
                        {
                            return null;
                        }

                        values["Start"] = start[0];
                        values["DelayedAutostart"] = start[1];
                        break;
                    case "displayname=":
                        values["DisplayName"] = value;
                        break;
                    case "depend=":
                        values["DependOnService"] = value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        break;
                    case "obj=":
                        values["ObjectName"] = value;
                        break;
                    case "password=":
                        // The password is the host's secret: it is not kept.
                        break;
                    case "reset=":
                        values["FailureResetPeriod"] = value;
                        break;
                    case "actions=":
                        values["FailureActions"] = value;
                        break;
                    default:
                        return null;
                }
            }

            return values;
        }

        private static int Fail(int exitCode, string message)
        {
            Console.Error.WriteLine($"[SC] FAILED {exitCode}: {message}");
            return exitCode;
        }
    }
}
