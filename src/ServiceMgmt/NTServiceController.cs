/*
 * Controls Windows services for an installer. It finds services by internal name, display name or
 * regex, starts, stops and restarts them with timeouts in seconds, and changes startup mode and
 * logon account through the WMI Win32_Service class. It removes services by running an unregister
 * command kept in registry metadata under HKLM. Most operations call ServiceExists first and fall
 * back to ConvertServiceNameToDisplayName when the name is not found. The start, stop, restart,
 * delete and startup-change methods report success as an empty string and failure as a message,
 * and SQLServer_CheckSQLAgent relies on that. Most public methods log exceptions through GlobalLog
 * and return a message or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Win32;

using Installer.InstallerUtil;


namespace Installer.InstallTools
{
    public class NTServiceController
    {
        #region Variables
        /// <summary>
        /// Used only for GetLogString lookups, which turn a message key plus arguments into the
        /// text returned to callers and logged.
        /// </summary>
        private readonly CommonClass m_commonClassInst = new CommonClass();
        #endregion

        #region nt services install/registration/start/stop methods
        /// <summary>
        /// Runs serviceExe with serviceArgs so the executable registers itself. When checkExists is
        /// set, an existing service (matched by internal or display name) returns a log string
        /// followed by the name instead. The output of RunExecutable is passed back unchanged, and
        /// an exception comes back as its full ToString text. Unlike the start and stop methods,
        /// success here is not signalled by an empty string.
        /// </summary>
        public string SelfRegisterService(string serviceName, string serviceExe, string serviceArgs, bool checkExists)
        {
            try
            {
                // don't register if we don't have to, and checkExists is true
                if (checkExists && this.ServiceExists(serviceName))
                {
                    return m_commonClassInst.GetLogString("ServiceExists") + serviceName;
                }

                // run the register command
                WinUtilities winUtil = new WinUtilities();
                return winUtil.RunExecutable(serviceExe, serviceArgs);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "SelfRegisterService encountered a problem.");
                return ex.ToString();
            }
        }

        /// <summary>
        /// Scans every installed service and returns true when either the display name or the
        /// internal name equals serviceName ignoring case, so "MYAPPSVC" and "myappsvc" find the
        /// same service. An error while enumerating is logged and reported as false, which callers
        /// cannot tell apart from "not installed".
        /// </summary>
        public bool ServiceExists(string serviceName)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);

            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (string.Compare(service.DisplayName, serviceName, StringComparison.OrdinalIgnoreCase) == 0
                        || string.Compare(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ServiceExists encountered a problem looking checking {0}", serviceName);
                return false;
            }
        }

        /// <summary>
        /// Returns the internal names (not display names) of services whose name contains a match
        /// for the pattern, ignoring case. The pattern is not anchored, so "SQL" matches
        /// "MSSQLSERVER" as well as "SQLSERVERAGENT". An invalid pattern or an enumeration error
        /// yields an empty array rather than an exception, so the regex start method then has
        /// nothing to start.
        /// </summary>
        public string[] GetServicesMatchingRegex(string serviceNameRegex)
        {
            serviceNameRegex = CommonClass.RemoveWhiteSpace(serviceNameRegex);

            var matchingServices = new List<string>();
            try
            {
                var regex = new Regex(serviceNameRegex, RegexOptions.IgnoreCase);
                ServiceController[] services = ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (regex.Match(service.ServiceName).Success)
                    {
                        matchingServices.Add(service.ServiceName);
                    }
                }
                return matchingServices.ToArray();
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "GetServicesMatchingRegex encountered a problem looking checking {0}", serviceNameRegex);
                return new string[0];
            }
        }

        /// <summary>
        /// Treats each subkey name under HKLM\regKeyMeta as a service name. Every listed service is
        /// stopped before any unregister command runs. Each one is then removed through
        /// DeleteNTService using regKeyRoot, which looks under
        /// regKeyRoot\ServiceMetaData\&lt;name&gt;. The return values of the stop and delete calls
        /// are not inspected, so a failed stop or delete does not end the loop. Only an exception
        /// does, and it returns the message plus the stack trace. An empty string means both loops
        /// finished.
        /// </summary>
        public string RemoveServicesFromMetadata(string regKeyRoot, string regKeyMeta, int timeout)
        {
            try
            {
                // OpenSubKey gives null when the key is missing, so the next line then throws and
                // the catch returns the error text.
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyMeta);
                string[] serviceNames = rk.GetSubKeyNames();

                foreach (string service in serviceNames)
                {
                    SetupLog.Write(string.Format("Stopping service [{0}] with timeout [{1}]", service, timeout));
                    StopServiceWithTimeout(service, timeout);
                }

                foreach (string service in serviceNames)
                {
                    SetupLog.Write(string.Format("Removing service [{0}] from regKeyRoot [{1}\\{2}]", service, regKeyMeta, service));
                    DeleteNTService(regKeyRoot, service);
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "RemoveServicesFromMetadata encountered a problem.");
                return ex.Message + ex.StackTrace;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the text "True" when the service already exists; otherwise it returns the output
        /// of running cmd with args. Exceptions come back as their ToString text. Unlike
        /// SelfRegisterService, the existence check here is always made.
        /// </summary>
        public string RegisterServiceIfNotExists(string serviceName, string cmd, string args)
        {
            WinUtilities winUtil = new WinUtilities();
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);

            try
            {
                if (ServiceExists(serviceName))
                {
                    return true.ToString();
                }

                return winUtil.RunExecutable(cmd, args);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "RegisterServiceIfNotExists encountered a problem.");
                return ex.ToString();
            }
        }

        /// <summary>
        /// Splits a command whose executable path is wrapped in double quotes at the last quote.
        /// For "C:\App\svc.exe" -UnregServer the last quote is at index 15. That gives Item1
        /// "C:\App\svc.exe" with its quotes kept and Item2 " -UnregServer" with its leading space.
        /// Only the position of the last quote is checked, not the first character, and a quote
        /// inside the arguments moves the split point. Null or blank input throws
        /// ArgumentNullException.
        /// </summary>
        public Tuple<string, string> ParseServiceCommand(string serviceCommand)
        {
            if (string.IsNullOrWhiteSpace(serviceCommand))
            {
                throw new ArgumentNullException("serviceCommand");
            }

            int lastQuote = serviceCommand.LastIndexOf('"');
            // Index 2 is the smallest position accepted: the shortest passing command is three
            // characters, a letter between quotes at 0 and 2.
            if (lastQuote < 2)
            {
                throw new ArgumentException(string.Format("Service command must be enclosed in double quotes: {0}", serviceCommand));
            }

            string cmd = serviceCommand.Substring(0, lastQuote + 1);
            string args = serviceCommand.Substring(lastQuote + 1);

            return new Tuple<string, string>(cmd, args);
        }

        /// <summary>
        /// Unregisters a service by running the command stored in the UnregisterCommand value of
        /// HKLM\regkey\ServiceMetaData\serviceName, not through the service control manager. A
        /// missing root key returns an error message, and a missing metadata key returns a warning
        /// message. A missing value (GetValue gives null, so ToString throws) or a malformed
        /// command ends in the catch with the message and stack trace. An empty string means the
        /// command was started and waited on; its exit code is not read.
        /// </summary>
        public string DeleteNTService(string regkey, string serviceName)
        {
            regkey = CommonClass.RemoveWhiteSpace(regkey);
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);

            try
            {
                string sReturn;
                RegistryKey rkeyRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regkey);
                if (rkeyRoot != null)
                {
                    string metaSubKey = @"ServiceMetaData\" + serviceName;
                    RegistryKey rkEntry = rkeyRoot.OpenSubKey(metaSubKey);
                    if (rkEntry != null)
                    {
                        string removeCommand = rkEntry.GetValue("UnregisterCommand").ToString();
                        var parsedCommand = ParseServiceCommand(removeCommand);

                        // Quotes are trimmed because ProcessStartInfo takes the bare file name.
                        // The arguments are passed separately, keeping any leading space.
                        ProcessStartInfo processInfo = new ProcessStartInfo(parsedCommand.Item1.Trim('"'));
                        processInfo.Arguments = parsedCommand.Item2;
                        processInfo.CreateNoWindow = true;
                        processInfo.UseShellExecute = false;
                        using (Process proc = Process.Start(processInfo))
                        {
                            // Waits at most 60000 ms, one minute. If the process is still running
                            // after that, the method returns anyway and the process keeps running.
                            proc.WaitForExit(60000);
                        }

                        return string.Empty;
                    }

                    sReturn = m_commonClassInst.GetLogString("LOG_ServiceNoMoveRegistryNoOpen", serviceName, metaSubKey);
                    // might be an old version without the regkey since not all services use it
                    GlobalLog.Log(GlobalLog.LogLevel.Warn, sReturn);
                }
                else
                {
                    sReturn = m_commonClassInst.GetLogString("LOG_ServiceNoMoveKeyNoOpen", serviceName, regkey);
                    GlobalLog.LogError(sReturn);
                }

                return sReturn;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "DeleteNTService encountered a problem.");
                return ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// Wrapper for DeleteService same as above call
        /// </summary>
        /// <param name="regKey"></param>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public string DeleteNTServiceFromRegistryMetadata(string regKey, string serviceName)
        {
            return this.DeleteNTService(regKey, serviceName);
        }

        /// <summary>
        /// Adding this wrapper since StopService makes the service reinstall trying to figure out
        ///	why the service wasn't published or running
        /// </summary>
        /// <param name="displayServiceName"></param>
        /// <returns></returns>
        private string ConvertServiceNameToDisplayName(string displayServiceName)
        {
            displayServiceName = CommonClass.RemoveWhiteSpace(displayServiceName);

            // Finds the service whose internal name equals the input, comparing both sides
            // upper-cased, and returns its display name. When nothing matches it throws, and every
            // caller catches that to return a no-match message instead.
            ServiceController[] oServices = ServiceController.GetServices();
            foreach (ServiceController sc in oServices)
            {
                if (sc.ServiceName.ToUpper().CompareTo(displayServiceName.ToUpper()) == 0)
                {
                    return sc.DisplayName;
                }
            }

            throw new Exception(m_commonClassInst.GetLogString("LOG_ServiceNameNoExist"));
        }

        /// <summary>
        /// Start Service with Timeout
        /// </summary>
        /// <param name="displayServiceName"></param>
        public string StartServiceWithTimeout(string displayServiceName, int timeout)
        {
            // The timeout is in seconds. Success, an already running service and an
            // InvalidOperationException all return an empty string. A start that does not reach
            // Running in time returns the LOG_TimeOutSeconds text, and other errors return
            // LOG_UnknownExpStartService.
            displayServiceName = CommonClass.RemoveWhiteSpace(displayServiceName);

            try
            {
                // A name that matches neither an internal nor a display name goes through
                // ConvertServiceNameToDisplayName. If that also fails, the method returns
                // LOG_ServiceNameNoMatch without touching any service.
                if (!ServiceExists(displayServiceName))
                {
                    // Get display name, we optimistically assume that the service name was passesd in 
                    try
                    {
                        displayServiceName = ConvertServiceNameToDisplayName(displayServiceName);
                    }
                    catch (Exception ex)
                    {
                        GlobalLog.LogError(ex, "StartServiceWithTimeout could not find service {0}.", displayServiceName);
                        return m_commonClassInst.GetLogString("LOG_ServiceNameNoMatch", displayServiceName);
                    }
                }

                // ServiceController accepts either a service name or a display name, so whichever
                // form survived the lookup works here. The using block releases the handle on
                // every return path.
                using (ServiceController sc = new System.ServiceProcess.ServiceController(displayServiceName))
                {
                    try
                    {
                        // Any status other than Running, including pending states, leads to a
                        // Start call followed by a wait.
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            GlobalLog.Log(GlobalLog.LogLevel.Debug, string.Format("StartServiceWithTimeout: {0} => {1} seconds", displayServiceName, timeout));
                            sc.Start();
                            // With timeout 30 the wait lasts up to 30 seconds. WaitForStatus
                            // throws System.ServiceProcess.TimeoutException, caught below, if
                            // Running is not reached by then.
                            TimeSpan overallTimeout = TimeSpan.FromSeconds(timeout);
                            // returns either successfully or throws a timeout exception
                            sc.WaitForStatus(ServiceControllerStatus.Running, overallTimeout);
                        }
                        else
                        {
                            // Adding this in here since Start throws an exception if the service is already running
                            string sAlreadyRunning = m_commonClassInst.GetLogString("LOG_ServiceNoStartBecauseRunning", displayServiceName);
                            GlobalLog.Log(GlobalLog.LogLevel.Warn, sAlreadyRunning);
                            return string.Empty;
                        }
                    }
                    catch (System.ServiceProcess.TimeoutException tex)
                    {
                        GlobalLog.LogError(tex, "{0} exceeded timeout of {1} seconds while starting {2}. Current state: {3}",
                        "StartServiceWithTimeout", timeout, displayServiceName, sc.Status);
                        // The timeout becomes returned text, not an exception, so callers such as
                        // SQLServer_CheckSQLAgent see a non-empty string and count the start as
                        // failed.
                        return m_commonClassInst.GetLogString("LOG_TimeOutSeconds", timeout);
                    }
                }
            }
            catch (InvalidOperationException iex)
            {
                // Adding this in here since Start throws an exception if the service is reinstalled without deleting the service
                GlobalLog.Log(GlobalLog.LogLevel.Warn, iex, "StartServiceWithTimeout performed an invalid operation while starting {0}.", displayServiceName);
                // The invalid operation is logged as a warning and reported to the caller as
                // success.
                return string.Empty;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "StartServiceWithTimeout encountered a problem while starting {0}.", displayServiceName);
                // The returned text carries both the service name and the exception message.
                return m_commonClassInst.GetLogString("LOG_UnknownExpStartService", displayServiceName, ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Starts each service whose internal name matches the regex, one after another, each with
        /// its own full timeout. Three matches with timeout 30 can therefore take up to 90 seconds.
        /// The first timeout or error ends the loop and leaves later matches unstarted. serviceName
        /// holds the name being processed so the catch blocks can log it. No matches, including an
        /// invalid pattern, return an empty string.
        /// </summary>
        public string StartServicesMatchingRegexWithTimeout(string serviceNameRegex, int timeout)
        {
            string serviceName = string.Empty;

            try
            {
                foreach (var name in this.GetServicesMatchingRegex(serviceNameRegex))
                {
                    serviceName = name;
                    // The names come straight from the service list, so no existence check or
                    // display-name conversion is done here.
                    ServiceController sc = new ServiceController(serviceName);

                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        TimeSpan overallTimeout = TimeSpan.FromSeconds(timeout);
                        sc.WaitForStatus(ServiceControllerStatus.Running, overallTimeout);
                    }
                    else
                    {
                        // Adding this in here since Start throws an exception if the service is already running
                        string sAlreadyRunning = m_commonClassInst.GetLogString("LOG_ServiceNoStartBecauseRunning", serviceName);
                        GlobalLog.Log(GlobalLog.LogLevel.Warn, sAlreadyRunning);
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException tex)
            {
                GlobalLog.LogError(tex, "StartServicesMatchingRegexWithTimeout exceeded timeout of {0} seconds while starting {1}",
                    timeout, serviceName);
                return m_commonClassInst.GetLogString("LOG_TimeOutSeconds", timeout);
            }
            catch (InvalidOperationException iex)
            {
                // Adding this in here since Start throws an exception if the service is reinstalled without deleting the service
                GlobalLog.Log(GlobalLog.LogLevel.Warn, iex, "StartServicesMatchingRegexWithTimeout performed an invalid operation while starting {0}.", serviceName);
                return string.Empty;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "StartServicesMatchingRegexWithTimeout encountered a problem while starting {0}.", serviceName);
                // Unlike the log lines, the returned text names the pattern rather than the
                // service that failed.
                return m_commonClassInst.GetLogString("LOG_UnknownExpStartService", serviceNameRegex, ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Stop Service with Timeout
        /// </summary>
        /// <param name="serviceName"></param>
        public string StopServiceWithTimeout(string serviceName, int timeout)
        {
            // Timeout is in seconds, and an empty string means the service is Stopped or already
            // was. There is no InvalidOperationException case here, so errors such as a service
            // that cannot accept a stop return the message plus the stack trace.
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);

            try
            {
                // An unmatched name goes through ConvertServiceNameToDisplayName, and failure
                // returns LOG_ServiceNameNoMatchService.
                if (!ServiceExists(serviceName))
                {
                    try
                    {
                        serviceName = ConvertServiceNameToDisplayName(serviceName);
                    }
                    catch (Exception)
                    {
                        return m_commonClassInst.GetLogString("LOG_ServiceNameNoMatchService", serviceName);
                    }
                }

                // Check to see if service is stopped as well 
                ServiceController sc = new ServiceController(serviceName);
                // Any state other than Stopped, including StopPending, gets a Stop call. The wait
                // then throws System.ServiceProcess.TimeoutException if Stopped is not reached in
                // time.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    TimeSpan overallTimeout = TimeSpan.FromSeconds(timeout);
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, overallTimeout);
                }

                return string.Empty;
            }
            catch (System.ServiceProcess.TimeoutException tex)
            {
                GlobalLog.LogError(tex, "StopServiceWithTimeout exceeded timeout of {0} seconds", timeout);
                // Both the service name and the timeout go into the returned message.
                return m_commonClassInst.GetLogString("LOG_TimeOutNoStopInSeconds", serviceName, timeout);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "StopServiceWithTimeout encountered a problem.");
                return ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// Stops the service if it is not already Stopped and then always starts it, waiting up to
        /// the timeout for each step. Timeout 20 can therefore take up to 40 seconds. Either wait
        /// expiring lands in the same catch and returns the LOG_TimeOutNoStopInSeconds text,
        /// whether the stop or the start was slow. An empty string means the service reached
        /// Running.
        /// </summary>
        public string RestartServiceWithTimeout(string serviceName, int timeout)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);

            try
            {
                if (!ServiceExists(serviceName))
                {
                    try
                    {
                        serviceName = ConvertServiceNameToDisplayName(serviceName);
                    }
                    catch (Exception)
                    {
                        return m_commonClassInst.GetLogString("LOG_ServiceNameNoMatchService", serviceName);
                    }
                }

                // Check to see if service is stopped as well 
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeout));
                    }

                    // Start runs after the stop phase regardless of the earlier state, so a
                    // service that was already stopped is simply started.
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeout));
                }

                return string.Empty;
            }
            catch (System.ServiceProcess.TimeoutException tex)
            {
                GlobalLog.LogError(tex, "RestartServiceWithTimeout exceeded timeout of {0} seconds", timeout);
                return m_commonClassInst.GetLogString("LOG_TimeOutNoStopInSeconds", serviceName, timeout);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "RestartServiceWithTimeout encountered a problem.");
                return ex.Message + ex.StackTrace;
            }
        }
        #endregion

        #region service startup
        /// <summary>
        /// change service startup
        /// expected values HandleStartUpType are
        /// AUTO = Services startup type Automatic
        /// MANUAL = Services startup type Manual
        /// DISABLE = Services startup type Disabled
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="startupType"></param>
        public string ChangeServiceStartUp(string serviceName, string startupType)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            startupType = CommonClass.RemoveWhiteSpace(startupType);

            // Maps AUTO, MANUAL or DISABLE forms to the mode names ChangeStartMode takes; null
            // means the value was not recognised.
            String sFinalStartupType = ConvertServiceStartupValue(startupType);

            // This check sits outside the try, so an unrecognised type reaches the caller as an
            // exception rather than as returned text.
            if (sFinalStartupType == null)
            {
                GlobalLog.LogError("ChangeServiceStartUp was passed an invalid startup type of {0}", startupType);
                // This is not a legit error - this is an implementation bug. Throw an exception.
                throw new Exception(m_commonClassInst.GetLogString("LOG_StartupTypeNoVal"));
            }

            try
            {
                // Builds the WMI object path Win32_Service.Name='<name>'. Name is the key of
                // Win32_Service, so the internal service name is needed here. It is escaped so a
                // quote or backslash cannot end the literal early.
                ManagementPath path = new ManagementPath(@"Win32_Service.Name='" + EscapeWmiValue(serviceName) + "'");
                ManagementObject m = new ManagementObject(path);

                // Invoke Method
                var oargs = new object[] { sFinalStartupType };
                // The return code of ChangeStartMode is not inspected, so an empty string means
                // only that the call did not throw.
                m.InvokeMethod("ChangeStartMode", oargs);
                return string.Empty;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ChangeServiceStartUp encountered a problem modifing service {0}.", serviceName);
                return ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// AUTO and DISABLE are prefix matches and MANUAL is an exact match, all ignoring case.
        /// "auto", "Automatic" and "AUTO_START" give Automatic, "Disabled" gives Disabled and
        /// "manual" gives Manual. "Manuals" gives null, and null input is treated as empty and also
        /// gives null.
        /// </summary>
        public static string ConvertServiceStartupValue(string input)
        {
            string value = null;

            input = input ?? String.Empty;

            if (input.StartsWith("AUTO", StringComparison.OrdinalIgnoreCase))
            {
                value = "Automatic";
            }
            else if (string.Compare(input, "MANUAL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                value = "Manual";
            }
            else if (input.StartsWith("DISABLE", StringComparison.OrdinalIgnoreCase))
            {
                value = "Disabled";
            }

            return value;
        }

        /// <summary>
        /// Get service startup
        /// expected values returned are:
        /// Automatic
        /// Manual
        /// Disabled
        /// </summary>
        /// <param name="serviceName"></param>        
        public string GetServiceStartUp(string serviceName)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);

            try
            {
                ManagementPath path = new ManagementPath(@"Win32_Service.Name='" + EscapeWmiValue(serviceName) + "'");
                ManagementObject m = new ManagementObject(path);

                // Win32_Service reports StartMode as values such as Auto, Manual or Disabled, and
                // SQLServer_CheckSQLAgent compares the result with "Auto". On failure the
                // exception text comes back in place of a mode, so the result is not always one of
                // those values.
                return m["StartMode"].ToString();
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "GetServiceStartUp encountered a problem modifing service {0}.", serviceName);
                return ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// Prepares a value for a single-quoted WQL or object-path literal by doubling backslashes
        /// and then escaping single quotes with a backslash. O'Brien\svc becomes O\'Brien\\svc. The
        /// order matters: escaping quotes first would let the backslash pass double that escape,
        /// turning a'b into a\\'b and closing the literal early. Null becomes an empty string.
        /// </summary>
        private static string EscapeWmiValue(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }
        #endregion

        #region service account management
        /// <summary>
        /// Returns true only when the service exists and its WMI StartName equals
        /// expectedLogOnAccount ignoring case, after both are normalised. Empty arguments, a
        /// missing service, a different account or any error give false. SetServiceLogOnAccount
        /// uses true to skip the change, so false leads to the account and password being set
        /// again.
        /// </summary>
        private bool CheckServiceLogOnAccount(string serviceName, string expectedLogOnAccount)
        {
            if (string.IsNullOrWhiteSpace(serviceName) || string.IsNullOrWhiteSpace(expectedLogOnAccount))
            {
                GlobalLog.LogError("CheckServiceLogOnAccount was passed an empty paramater.");
                return false;
            }

            // Check to see if service exists
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            expectedLogOnAccount = CommonClass.RemoveWhiteSpace(expectedLogOnAccount);

            try
            {
                if (!ServiceExists(serviceName))
                {
                    GlobalLog.LogError("CheckServiceLogOnAccount - service {0} was not found.", serviceName);
                    return false;
                }

                // A StartName of null makes ToLowerInvariant throw, and the catch turns that into
                // false.
                if (GetServiceLogOnAccount(serviceName).ToLowerInvariant()
                    == expectedLogOnAccount.ToLowerInvariant())
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Trace, "CheckServiceLogOnAccount - service {0} did not have expected account of {1}.", serviceName, expectedLogOnAccount);
                    return true;
                }

                // Return false since we need to ensure a password reset
                return false;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "CheckServiceLogOnAccount for service {0} encountered a problem.", serviceName);
                return false;
            }
        }

        /// <summary>
        /// Runs a WQL query for the service by internal name and returns the StartName of the first
        /// result, the account the service logs on as. No matching service gives an empty string.
        /// The cast gives null if the property holds null, and query errors are not caught here, so
        /// callers must handle both.
        /// </summary>
        private static string GetServiceLogOnAccount(string serviceName)
        {
            using (var service = new ManagementObjectSearcher(
                new SelectQuery(
                    string.Format("select name, startname from Win32_Service where name = '{0}'", EscapeWmiValue(serviceName)))))
            // just need to get the first because name parameter is guaranteed to be distinct.
            // service is disposable, so a "using" is used instead of ".First()" directly
            {
                foreach (ManagementObject firstService in service.Get())
                {
                    return (string)firstService["startname"];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the security identifier (SID) for the input login using the computers netbios name (WinNT://computername)
        /// </summary>
        /// <param name="strLogin">Local account login</param>
        /// <returns>Account's Security Identifier</returns>
        private string GetSecurityIdentifierViaDs(string strLogin)
        {
            string retVal = string.Empty;

            int index = strLogin.IndexOf('\\');
            if (-1 == index)
            {
                index = strLogin.IndexOf('@');
            }

            string domain = string.Empty;
            string username = string.Empty;
            if (-1 != index)
            {
                domain = strLogin.Substring(0, index);
                username = strLogin.Substring(index + 1);
            }
            else
            {
                domain = Environment.MachineName;
                username = strLogin;
            }

            try
            {
                // objectSid is read as a raw byte array and converted by ConvertByteToStringSid. A
                // missing property leaves the result empty. A binding or cast error also returns
                // empty, which lets CheckServiceWriteAccess fall back to GetSecurityIdentifier.
                using (DirectoryEntry user = new DirectoryEntry("WinNT://" + domain + "/" + username))
                {
                    object propertyValue = user.Properties["objectSid"].Value;
                    if (propertyValue != null)
                    {
                        retVal = ConvertByteToStringSid((Byte[])propertyValue);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return retVal;
        }

        /// <summary>
        /// Get the security identifier (SID) for the input logon using .NET's WindowsIdentity class
        /// </summary>
        /// <param name="acctName">Local account login</param>
        /// <returns>Account's Security Identifier</returns>
        private static string GetSecurityIdentifier(string acctName)
        {
            string retVal = string.Empty;

            // Translates the account name to a SID through NTAccount. A failure is logged at Trace
            // level and returned as an empty string, which CheckServiceWriteAccess treats as
            // unresolved.
            try
            {
                NTAccount f = new NTAccount(acctName);
                SecurityIdentifier s = (SecurityIdentifier)f.Translate(typeof(SecurityIdentifier));
                retVal = s.Value;
            }
            catch (Exception ex)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Trace, ex, "GetSecurityIdentifier account name {0} encountered a problem.", acctName);
                return String.Empty;
            }

            return retVal;
        }

        /// <summary>
        /// Builds an S- string from the bytes as this method reads them. Byte 0 is the revision and
        /// bytes 1 to 6 hold the authority. Byte 7 is the count of sub-authorities, which follow as
        /// 4-byte values read by BitConverter in machine byte order from offset 8. Any error is
        /// logged and returns an empty string rather than a partial SID.
        /// </summary>
        private static string ConvertByteToStringSid(Byte[] sidBytes)
        {
            StringBuilder strSid = new StringBuilder();
            strSid.Append("S-");
            try
            {
                // Add SID revision.
                strSid.Append(sidBytes[0].ToString());
                // next six bytes are SID authority value
                if (sidBytes[6] != 0 || sidBytes[5] != 0)
                {
                    string strAuth = String.Format
                        ("0x{0:2x}{1:2x}{2:2x}{3:2x}{4:2x}{5:2x}",
                        (Int16)sidBytes[1],
                        (Int16)sidBytes[2],
                        (Int16)sidBytes[3],
                        (Int16)sidBytes[4],
                        (Int16)sidBytes[5],
                        (Int16)sidBytes[6]);
                    strSid.Append("-");
                    strSid.Append(strAuth);
                }
                else
                {
                    Int64 iVal = (Int32)(sidBytes[1]) +
                        (Int32)(sidBytes[2] << 8) +
                        (Int32)(sidBytes[3] << 16) +
                        (Int32)(sidBytes[4] << 24);
                    strSid.Append("-");

                    strSid.Append(iVal.ToString());
                }

                // Get sub authority count...
                int iSubCount = Convert.ToInt32(sidBytes[7]);
                int iOffset = 0;
                // Sub-authority i starts at 8 + 4*i, so i = 0, 1, 2 read offsets 8, 12 and 16. A
                // count larger than the array can hold makes BitConverter throw, and the catch
                // returns an empty string.
                for (int i=0; i<iSubCount; i++)
                {
                    iOffset = 8 + (i * 4);
                    UInt32 iSubAuth = BitConverter.ToUInt32(sidBytes, iOffset);
                    strSid.Append("-");
                    strSid.Append(iSubAuth.ToString());
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ConvertByteToStringSid encountered a problem.");
                return string.Empty;
            }

            return strSid.ToString();
        }

        /// <summary>
        /// Return the user name from user SID
        /// </summary>
        /// <param name="identifier">User SID</param>
        /// <returns>User name</returns>
        private static string GetUserNameFromSid(string identifier)
        {
            try
            {
                SecurityIdentifier identified = new SecurityIdentifier(identifier);
                NTAccount acct = (NTAccount)identified.Translate(typeof(NTAccount));
                return acct.Value;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "GetUserNameFromSid encountered a problem.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Check whether a particular user has write access to the folder.
        /// </summary>
        /// <param name="acctName">Account Name</param>
        /// <param name="directory">Folder Name</param>
        /// <returns>TRUE if the particular user has Write access</returns>
        private static bool CheckAccountWriteAccessOnFolder(string acctName, string directory)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(directory);
                DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.All);
                // Explicit and inherited rules are both read, with identities translated to
                // NTAccount names. The first rule whose identity equals acctName ignoring case and
                // that includes WriteData decides: Allow gives true, Deny gives false. Rules that
                // grant access through a group the account belongs to are not matched. No matching
                // rule, or any error, gives false.
                foreach (FileSystemAccessRule rule in dSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (rule.IdentityReference.Value.Equals(acctName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if ((rule.FileSystemRights & FileSystemRights.WriteData) > 0)
                        {
                            return rule.AccessControlType == AccessControlType.Allow;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Assume failure on write access.
                GlobalLog.LogError(ex, "CheckAccountWriteAccessOnFolder encountered a problem.");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Works out whether the account a service logs on as can write to directory. It goes from
        /// the WMI StartName to a SID and then to the account name the folder's ACL uses. A null
        /// directory makes ExpandEnvironmentVariables throw, and WMI query errors from
        /// GetServiceLogOnAccount are not caught here. Every other unresolved step returns false.
        /// </summary>
        public bool CheckServiceWriteAccess(string serviceName, string directory)
        {
            // Handle environment variables in the files path
            directory = Environment.ExpandEnvironmentVariables(directory);

            // If, for any reason the service or directory don't exist, return false
            // (if the directory doesn't exist, then any service account has write access
            // because it can create the directory)
            if (string.IsNullOrWhiteSpace(serviceName) || !Directory.Exists(directory))
            {
                return false;
            }

            // Get service log on account
            string serviceLogOnAccount = GetServiceLogOnAccount(serviceName);
            SetupLog.Write("Service Log on account is --> " + serviceLogOnAccount);

            if (string.IsNullOrWhiteSpace(serviceLogOnAccount))
            {
                return false;
            }

            // Resolve service log on account sid
            string serviceLogOnAccountSid = string.Empty;

            // Any logon name containing "system" in any case, such as LocalSystem or NT
            // AUTHORITY\SYSTEM, maps straight to S-1-5-18, the well-known LocalSystem SID, with no
            // directory lookup.
            if (serviceLogOnAccount.ToLowerInvariant().Contains(@"\system")
                || serviceLogOnAccount.ToLowerInvariant().Contains("local system")
                || serviceLogOnAccount.ToLowerInvariant().Contains("localsystem")
                || serviceLogOnAccount.ToLowerInvariant().Contains("system"))
            {
                serviceLogOnAccountSid = "S-1-5-18";
            }
            else
            {
                // Get serviceLogOnAccount Sid 
                serviceLogOnAccountSid = GetSecurityIdentifierViaDs(serviceLogOnAccount);
            }

            // If the WinNT lookup gave nothing, the NTAccount translation is tried next; only when
            // both give nothing does the method return false.
            if (string.IsNullOrWhiteSpace(serviceLogOnAccountSid))
            {
                serviceLogOnAccountSid = GetSecurityIdentifier(serviceLogOnAccount);
            }

            if (string.IsNullOrWhiteSpace(serviceLogOnAccountSid))
            {
                return false;
            }

            // Resolve Username from serviceLogOnAccountSid
            string serviceLogOnAccountUser = GetUserNameFromSid(serviceLogOnAccountSid);

            // Check if serviceLogOnAccountUser has write access on the folder path.
            bool serviceHasWriteAccess = CheckAccountWriteAccessOnFolder(serviceLogOnAccountUser, directory);

            // An empty account name from a failed reverse lookup matches no rule, so it shows here
            // as false alongside the SID that was found.
            GlobalLog.Log(GlobalLog.LogLevel.Warn, "Service [{0}] with Identifier [{1}] and LogOn account [{2}] has write access to directory [{3}] ---> {4}", serviceName, serviceLogOnAccountSid, serviceLogOnAccountUser, directory, serviceHasWriteAccess);
            return serviceHasWriteAccess;
        }

        /// <summary>
        /// Change a service's log on account.
        /// </summary>
        /// <param name="serviceName">Services name</param>
        /// <param name="logOnAccount">Log on account</param>
        /// <param name="password">Service password</param>
        /// <returns>True if succeeded, false if failed.</returns>
        public bool SetServiceLogOnAccount(string serviceName, string logOnAccount, string password)
        {
            if (string.IsNullOrWhiteSpace(serviceName) || string.IsNullOrWhiteSpace(logOnAccount))
            {
                GlobalLog.LogError("SetServiceLogOnAccount was passed an empty paramater.");
                return false;
            }

            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            logOnAccount = CommonClass.RemoveWhiteSpace(logOnAccount);

            try
            {
                if (!ServiceExists(serviceName))
                {
                    GlobalLog.LogError("SetServiceLogOnAccount could not find service {0}", serviceName);
                    return false;
                }

                // When the current account already matches, true is returned without calling
                // Change, so the supplied password is not applied. Only a differing or unreadable
                // account leads to the WMI call.
                if (this.CheckServiceLogOnAccount(serviceName, logOnAccount))
                {
                    return true;
                }

                // got to here means we need to set the log on account
                string servicePath = string.Format(@"Win32_Service.Name='{0}'", EscapeWmiValue(serviceName));
                using (ManagementObject svc = new ManagementObject(new ManagementPath(servicePath)))
                {
                    // The arguments follow the Win32_Service.Change parameter order. Only
                    // positions 7 (StartName) and 8 (StartPassword) are set, and null elsewhere
                    // leaves those settings unchanged.
                    object[] inputArgs = new object[] { null, null, null, null, null, null, logOnAccount, password, null, null, null };
                    // Change returns a numeric code where 0 means success. The code is parsed from
                    // its string form, and any other value is logged and reported as false.
                    int iRet = int.Parse(svc.InvokeMethod("Change", inputArgs).ToString());

                    if (iRet == 0)
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.Warn, "SetServiceLogOnAccount - Setting service [{0}] logOn account to [{1}] was successful.",
                            serviceName, logOnAccount);
                        return true;
                    }
                    else
                    {
                        GlobalLog.LogError("SetServiceLogOnAccount - Attempt to set service [{0}] logOn account failed with the following return code {1}",
                            serviceName, iRet.ToString());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "SetServiceLogOnAccount - encountered a problem");
                return false;
            }
        }
        #endregion

        #region SQLServer methods
        /// <summary>
        /// Check any SQLServer_CheckSQLAgent
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="JobType"></param>
        /// <returns></returns>
        public bool SQLServer_CheckSQLAgent(string dbName, string JobType)
        {
            // The agent service name follows SQL Server's naming. A null dbName, or one without a
            // backslash, uses the default instance's SQLSERVERAGENT. HOST\INST uses the text after
            // the last backslash, giving SQLAgent$INST.
            String sSQLAgentServiceName;
            if (dbName == null || (dbName.IndexOf(@"\") == -1))
            {
                sSQLAgentServiceName = "SQLSERVERAGENT";
            }
            else
            {
                int SlashIndex = dbName.LastIndexOf(@"\");
                string sInst = dbName.Substring(SlashIndex + 1, dbName.Length - SlashIndex - 1);
                sSQLAgentServiceName = "SQLAgent$" + sInst;
            }

            try
            {
                // JobType is compared case-sensitively against CheckOnly, SetAutoStart, Start and
                // Stop. Any other value, including null, reaches the final return false.
                if (JobType == "CheckOnly")
                {
                    return ServiceExists(sSQLAgentServiceName);
                }

                // this is done to check if SQL Server agent exists and then to ensure it is set to automatic and running
                if (JobType == "SetAutoStart")
                {
                    if (!ServiceExists(sSQLAgentServiceName))
                    {
                        GlobalLog.LogError("SQLServer_CheckSQLAgent SetAutoStart could not start service {0} because it could not be found.", sSQLAgentServiceName);
                        return false;
                    }
                    // Any start mode other than Auto, including an error text, triggers
                    // ChangeServiceStartUp with AUTO. Its result is not checked, so SetAutoStart
                    // returns true whenever the service exists.
                    if (String.Compare(GetServiceStartUp(sSQLAgentServiceName), "Auto", true) != 0)
                    {
                        ChangeServiceStartUp(sSQLAgentServiceName, "AUTO");
                    }

                    return true;
                }

                if (JobType == "Start")
                {
                    if (!ServiceExists(sSQLAgentServiceName))
                    {
                        GlobalLog.LogError("SQLServer_CheckSQLAgent Start could not start service {0} because it could not be found.", sSQLAgentServiceName);
                        return false;
                    }
                    // Start and Stop both use a fixed 60-second timeout and count only an empty
                    // string as success. A failed start is logged, skips the Stop block because
                    // JobType differs, and returns false.
                    String sSQLAgent = StartServiceWithTimeout(sSQLAgentServiceName, 60);
                    if (string.Empty == sSQLAgent)
                    {
                        return true;
                    }
                    GlobalLog.LogError("SQLServer_CheckSQLAgent Start could not start service {0}.", sSQLAgentServiceName);
                }

                if (JobType == "Stop")
                {
                    if (!ServiceExists(sSQLAgentServiceName))
                    {
                        GlobalLog.LogError("SQLServer_CheckSQLAgent Stop could not start service {0} because it could not be found.", sSQLAgentServiceName);
                        return false;
                    }
                    string sSQLAgent = this.StopServiceWithTimeout(sSQLAgentServiceName, 60);
                    if (string.Empty == sSQLAgent)
                    {
                        return true;
                    }

                    GlobalLog.LogError("SQLServer_CheckSQLAgent Stop could not stop service {0}.", sSQLAgentServiceName);
                }

                return false;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "SQLServer_CheckSQLAgent encountered a problem.");
                return false;
            }
        }
        #endregion
    }
}
