using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Installer.InstallerUtil
{
    public class WinUtilities
    {
        /// <summary>
        /// Resolves a command as the installer writes it: expands environment variables, strips the double
        /// quotes around it and turns '\' into the platform's directory separator (no change on Windows).
        /// </summary>
        /// <param name="command">Command, such as "%systemroot%\system32\sc.exe".</param>
        /// <returns>The path of the program to run.</returns>
        public static string ResolveCommand(string command)
        {
            return Environment.ExpandEnvironmentVariables(command).Trim('"').Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Runs a program without a shell or window and waits for it.
        /// </summary>
        /// <returns>True if the program exited within the timeout with an exit code below exitCodeLimit;
        /// false if it exited otherwise, timed out or could not start.</returns>
        public bool RunExecutableWithExitCodeAndTimeout(string command, string args, int exitCodeLimit, int timeoutSeconds)
        {
            var startInfo = new ProcessStartInfo(ResolveCommand(command), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    if (!process.WaitForExit(timeoutSeconds * 1000))
                    {
                        GlobalLog.LogError("{0} {1} did not exit within {2} seconds.", command, args, timeoutSeconds);
                        return false;
                    }

                    return process.ExitCode < exitCodeLimit;
                }
            }
            catch (Win32Exception ex)
            {
                GlobalLog.LogError(ex, "Could not start {0}.", command);
                return false;
            }
        }

        /// <summary>
        /// Runs a program as RunExecutableWithExitCodeAndTimeout does, with exit code 0 as success.
        /// </summary>
        /// <returns>"True" on success, otherwise "False".</returns>
        public string RunExecutable(string command, string args)
        {
            return RunExecutableWithExitCodeAndTimeout(command, args, 1, 300).ToString();
        }

        /// <summary>
        /// Checks if a service is running.
        /// </summary>
        /// <returns>True if the service's status is Running; false otherwise, or if the service is unknown.</returns>
        public bool IsServiceRunning(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
