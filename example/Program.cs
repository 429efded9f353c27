// Does the installer engine's part, and no more: serves the global properties, creates the product key and
// runs the actions of a file against ServiceManager and NTServiceController, as install actions.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Installer.InstallTools;
using Microsoft.Win32;

namespace Installer.InstallTools.Example
{
    public static class Program
    {
        /// <summary>
        /// Lines whose method name starts with this prefix run on an NTServiceController. Every
        /// other line runs on the ServiceManager.
        /// </summary>
        private const string ControllerPrefix = "NTServiceController.";

        /// <param name="args">The path of an actions file, then name=value global properties.</param>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe <actions file> [name=value ...]");
                // The exit codes are 2 for missing arguments, 1 when at least one action failed,
                // and 0 otherwise.
                return 2;
            }

            // Each argument is split at its first '=' only, so "a=b=c" maps a to "b=c" and "flag"
            // maps flag to "". A repeated name makes ToDictionary throw, which ends the run before
            // any action.
            var properties = args.Skip(1).Select(arg => arg.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
            // Code that reads this AppDomain slot gets a lookup function. It returns null for any
            // name not given on the command line.
            AppDomain.CurrentDomain.SetData("PM_INST_GET_GLOBAL",
                new Func<string, object>(name => properties.TryGetValue(name, out var value) ? value : null));

            if (properties.TryGetValue("globalBrandRegistryRoot", out var root)
                && properties.TryGetValue("globalDisplayVersion", out var version))
            {
                // Opens the key if it already exists, otherwise creates it. Dispose only closes
                // the handle, and the key stays in the registry.
                Registry.LocalMachine.CreateSubKey($@"{root}\{version}").Dispose();
            }

            var serviceManager = new ServiceManager();
            NTServiceController controller = null;
            var failed = false;

            // One action a line: the method name, then its arguments, separated by '|'.
            foreach (var line in File.ReadAllLines(args[0]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var fields = line.Split('|');
                object target = serviceManager;
                var methodName = fields[0];
                if (methodName.StartsWith(ControllerPrefix))
                {
                    // A single controller is created on first use and reused, so the state it
                    // keeps carries from one line to the next.
                    target = controller = controller ?? new NTServiceController();
                    methodName = methodName.Substring(ControllerPrefix.Length);
                }

                try
                {
                    // Single throws unless exactly one public method matches both the name and the
                    // parameter count. For example, "Start|svc" needs exactly one one-parameter
                    // Start. The exception is caught below and counted as a failure.
                    var method = target.GetType().GetMethods()
                        .Single(m => m.Name == methodName && m.GetParameters().Length == fields.Length - 1);
                    var arguments = method.GetParameters()
                        .Select((parameter, i) => Convert.ChangeType(fields[i + 1], parameter.ParameterType)).ToArray();
                    var result = method.Invoke(target, arguments);
                    Console.WriteLine($"{line} => {(method.ReturnType == typeof(void) ? "done" : Format(result))}");
                }
                catch (Exception ex)
                {
                    // Invoke wraps whatever the called method throws in a
                    // TargetInvocationException, so it is unwrapped here to report the real type
                    // and message.
                    var error = (ex as TargetInvocationException)?.InnerException ?? ex;
                    Console.WriteLine($"{line} => {error.GetType().Name}: {error.Message}");
                    // Processing continues with the next line, and any single failure makes the
                    // exit code 1.
                    failed = true;
                }
            }

            return failed ? 1 : 0;
        }

        private static string Format(object result)
        {
            // Collections print as "[a, b]". Strings are excluded because they are also
            // IEnumerable and would otherwise print as characters. A null result prints as empty
            // text.
            return result is IEnumerable items && !(result is string)
                ? $"[{string.Join(", ", items.Cast<object>())}]"
                : $"{result}";
        }
    }
}
