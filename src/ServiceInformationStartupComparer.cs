using System;
using System.Collections.Generic;

namespace Installer.InstallTools
{
    /// <summary>
    /// Orders services for startup: direct dependencies first, then the higher installer id, then
    /// non-delayed before delayed-auto, then registration index.
    /// </summary>
    public class ServiceInformationStartupComparer : IComparer<ServiceInformation>
    {
        /// <summary>
        /// X is dependend on Y, and is started first.
        /// </summary>
        private const int START_X_FIRST = -1;
        /// <summary>
        /// Y is dependent on X, and is started first.
        /// </summary>
        private const int START_Y_FIRST = 1;

        /// <summary>
        /// Non-critical ordering.
        /// </summary>
        private const int ORDER_UNIMPORTANT = 0;

        public int Compare(ServiceInformation x, ServiceInformation y)
        {
            // Basic dependencies
            if (x == null)
            {
                throw new ArgumentNullException(nameof(x));
            }

            if (y == null)
            {
                throw new ArgumentNullException(nameof(y));
            }

            // Check service dependencies in Registered format first
            if (x.DependsOn(y))
            {
                // A positive result sorts x after y, so y, which x depends on, starts first.
                return START_Y_FIRST;
            }
            else if (y.DependsOn(x))
            {
                return START_X_FIRST;
            }

            // Second check for installer dependency
            var result = CompareInstallerDependency(x, y);
            if (result != ORDER_UNIMPORTANT)
            {
                return result;
            }

            // Third check for startup type
            result = CompareStartupType(x, y);
            if (result != ORDER_UNIMPORTANT)
            {
                return result;
            }

            // Last check for install order
            if (x.RegistrationIndex > 0 && y.RegistrationIndex > 0)
            {
                return x.RegistrationIndex.CompareTo(y.RegistrationIndex);
            }

            return ORDER_UNIMPORTANT;
        }

        private static int CompareInstallerDependency(ServiceInformation x, ServiceInformation y)
        {
            var dependencyX = x.GetInstallerDependency();
            var dependencyY = y.GetInstallerDependency();
            // Negated so the higher installer id sorts first. Ids 5 and 2 give -1, so the service
            // with 5 comes earlier. Services without an id count as 0 and sort after all positive
            // ids.
            return -1 * dependencyX.CompareTo(dependencyY);
        }

        private static int CompareStartupType(ServiceInformation x, ServiceInformation y)
        {
            var startupX = ServiceStartupType.GetStartupType(x.StartupType);
            var startupY = ServiceStartupType.GetStartupType(y.StartupType);

            // x is delayed-auto, y is not, start y first
            if (startupX == "delayed-auto" && startupY != "delayed-auto")
            {
                return START_Y_FIRST;
            }

            // y is delayed-auto, x is not, start x first
            if (startupY == "delayed-auto" && startupX != "delayed-auto")
            {
                return START_X_FIRST;
            }

            // Both are equal, we can start them in any order
            return ORDER_UNIMPORTANT;
        }
    }
}
