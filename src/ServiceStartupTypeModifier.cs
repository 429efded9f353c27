/*
 * Changes the start type of an installed Windows service through the service control manager API.
 * It opens the manager, locks the service database, opens the service and calls
 * ChangeServiceConfigA to change only the start type. Handles are released in reverse order in a
 * finally block, whichever step fails.
 */
using System;
using System.ServiceProcess;
using Installer.InstallerUtil;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    public class ServiceStartupTypeModifier : advapi32Controller
    {
        #region Service Start Type Functions

        public bool ChangeStartupType(
            string serviceName,
            ServiceStartType startType)
        {
            int hSvcControl = 0;
            int hLockServiceDB = 0;
            int hCurService = 0;

            try
            {
                hSvcControl = OpenSCManagerA(
                    null,
                    null,
                    ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);

                // Handles are held as ints, and any value below 1 is treated as a failed call.
                if (hSvcControl < 1)
                {
                    throw new Exception(
                        new CommonClass().
                        GetLogString("LOG_Exp_UnableOpenServiceManager"));
                }

                hLockServiceDB = LockServiceDatabase(hSvcControl);

                if (hLockServiceDB < 1)
                {
                    throw new Exception(
                        new CommonClass().
                        GetLogString("LOG_Exp_UnableLockServiceManager"));
                }

                hCurService = OpenServiceA(
                    hSvcControl,
                    serviceName,
                    ACCESS_TYPE.SERVICE_ALL_ACCESS);

                if (hCurService < 1)
                {
                    throw new Exception(
                        new CommonClass().
                        GetLogString("LOG_Exp_UnableOpenServiceMOdify"));
                }

                // SERVICETYPE_NO_CHANGE, -1 for the error control and the remaining null and zero
                // arguments ask for no other change, so only startType is applied.
                if (!ChangeServiceConfigA(
                   hCurService,
                   ServiceType.SERVICETYPE_NO_CHANGE,
                   startType,
                   -1,
                   null,
                   null,
                   0,
                   null,
                   null,
                   null,
                   null))
                {
                    throw new Exception(
                        new CommonClass().
                        GetLogString("LOG_Exp_UnableChangeServiceSetting"));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including those thrown above, is rethrown as a plain Exception
                // carrying only the message, so callers never see the original exception type.
                throw new Exception(ex.Message);
            }
            finally
            {
                if (hCurService > 0)
                {
                    CloseServiceHandle(hCurService);
                }

                if (hLockServiceDB > 0)
                {
                    UnlockServiceDatabase(hLockServiceDB);
                }

                if (hSvcControl != 0)
                {
                    CloseServiceHandle(hSvcControl);
                }
            }

            // Reached only on success. Failures throw, so false is never returned.
            return true;
        }

        #endregion
    }
}
