/*
 * Wraps the Windows Service Control Manager API so an updater can manage one service by name.
 * Every public method opens its own handle to the local manager with full rights, opens the named
 * service, makes one call and closes its handles, so no state is shared and the methods may be
 * called in any order. InstallAndStart creates the service when it cannot be opened and otherwise
 * repoints its executable, then sets an optional description and starts it, adding progress text
 * to the caller's StringBuilder. Deleting, stopping and the existence check report through the log
 * or a status string instead.
 */
using System;
using System.Linq;
using System.Text;

using System.Runtime.InteropServices;
using System.IO;

namespace Installer
{
    /// <summary>
    /// Holds only P/Invoke declarations, access-right enums and constants, so every method is
    /// static and each call stands alone.
    /// </summary>
    public static class ServiceInstaller
    {
        // P/Invoke method to open Service Control Manager
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, ScmAccessRights dwDesiredAccess);

        // P/Invoke method to open a service
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceAccessRights dwDesiredAccess);

        // P/Invoke method to create a service
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, ServiceAccessRights dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        // P/Invoke method to change service description; its record holds a UTF-16 string
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ChangeServiceConfig2(IntPtr hService, int dwInfoLevel, ref SERVICE_DESCRIPTION lpInfo);

        // P/Invoke method to change service binary path
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        // P/Invoke method to start a service
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool StartService(IntPtr hService, uint dwNumServiceArgs, IntPtr lpServiceArgVectors);

        // P/Invoke method to close service handle
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(IntPtr hSCObject);

        // P/Invoke method to control a service (send command)
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ControlService(IntPtr hService, uint dwControl, ref SERVICE_STATUS lpServiceStatus);

        // P/Invoke method to delete a service
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(IntPtr hService);

        /// <summary>
        /// Opens the manager and then the service, and stops early with a log entry if either open
        /// fails, closing the manager handle it already holds.
        /// </summary>
        public static void DeleteWindowsService(string serviceName)
        {
            IntPtr scmHandle = OpenSCManager(null, null, ScmAccessRights.AllAccess);
            if (scmHandle == IntPtr.Zero)
            {
                KMPUtility.Log.LogMessage("Failed to open service manager.", true);
                return;
            }
            IntPtr serviceHandle = OpenService(scmHandle, serviceName, ServiceAccessRights.AllAccess);
            if (serviceHandle == IntPtr.Zero)
            {
                KMPUtility.Log.LogMessage("Failed to open service:"+ serviceName, true);
                CloseServiceHandle(scmHandle);
                return;
            }
            // The manager only marks the service for deletion; the entry disappears once every
            // open handle to it is closed, including the one closed below.
            bool result = DeleteService(serviceHandle);
            if (result)
                KMPUtility.Log.LogMessage("Service"+ serviceName + " deleted successfully.", true);
            else
                KMPUtility.Log.LogMessage("Failed to delete service: " + serviceName, true);
            // The service handle is closed before the manager handle it came from.
            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(scmHandle);
        }

        // Sends a stop request to the service
        public static void StopService(string serviceName)
        {
            IntPtr scmHandle = OpenSCManager(null, null, ScmAccessRights.AllAccess);
            if (scmHandle == IntPtr.Zero)
            {
                KMPUtility.Log.LogMessage("Failed to open service manager.", true);
                return;
            }
            IntPtr serviceHandle = OpenService(scmHandle, serviceName, ServiceAccessRights.AllAccess);
            if (serviceHandle == IntPtr.Zero)
            {
                KMPUtility.Log.LogMessage("Failed to open service:" + serviceName, true);
                CloseServiceHandle(scmHandle);
                return;
            }
            SERVICE_STATUS status = new SERVICE_STATUS();
            // The stop request returns once it is delivered and does not wait for the service to
            // reach the stopped state, which is why success is logged as "is stopping".
            bool result = ControlService(serviceHandle, 0x00000001, ref status); // SERVICE_CONTROL_STOP = 0x00000001

            if(result)
                KMPUtility.Log.LogMessage("Service "+ serviceName+" is stopping...", true);
            else
                KMPUtility.Log.LogMessage("Failed to stop service: " + serviceName, true);

            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(scmHandle);
            return;
        }

        /// <summary>
        /// Returns SERVICE_AVAILABLE when OpenService gives a nonzero handle, SERVICE_NOT_AVAILABLE
        /// when it returns zero for any reason (a missing service or missing rights alike), and
        /// FAILED_TO_CHK only when the call throws.
        /// </summary>
        public static string isServiceAvailable(string serviceName)
        {
            IntPtr scmHandle = OpenSCManager(null, null, ScmAccessRights.AllAccess);
            // Default result, kept when the service cannot be opened.
            string resp = "SERVICE_NOT_AVAILABLE";
            try
            {
                IntPtr serviceHandle = OpenService(scmHandle, serviceName, ServiceAccessRights.AllAccess);
                if (serviceHandle != IntPtr.Zero)
                {
                    CloseServiceHandle(serviceHandle);
                    return "SERVICE_AVAILABLE";
                }
            }
            catch (Exception)
            {
                return "FAILED_TO_CHK";
            }
            finally
            {
                // Also runs after the early returns inside try, so the manager handle is closed on
                // every path.
                CloseServiceHandle(scmHandle);
            }

            return resp;
        }

        // ScmAccessRights enum -> Full access
        [Flags]
        public enum ScmAccessRights : uint
        {
            /// <summary>
            /// 0xF003F, the full set of manager rights.
            /// </summary>
            AllAccess = 983103 // 0xF003F, grant all possible rights
        }

        [Flags]
        public enum ServiceAccessRights : uint
        {
            /// <summary>
            /// 0xF01FF contains every flag listed below: the eight bits 0x1 through 0x80 sum to
            /// 0xFF within 0x1FF, and Delete (0x10000) lies within 0xF0000.
            /// </summary>
            AllAccess = 983551, // 0xF01FF

            /// <summary>
            /// Individual rights; inside this class only AllAccess is ever requested.
            /// </summary>
            QueryConfig = 0x1,
            ChangeConfig = 0x2,
            QueryStatus = 0x4,
            EnumerateDependents = 0x8,
            Start = 0x10,
            Stop = 0x20,
            PauseContinue = 0x40,
            Interrogate = 0x80,

            Delete = 0x10000
        }

        // Constants for service types and start types
        const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        /// <summary>
        /// Passed to CreateService as the start type, where the value 2 selects automatic start at
        /// boot.
        /// </summary>
        const int SERVICE_AUTO_START = 0x00000002;
        const int SERVICE_ERROR_NORMAL = 0x00000001;
        const int SC_MANAGER_ALL_ACCESS = 983103;
        /// <summary>
        /// Passing 0xFFFFFFFF as the type, start type and error control tells ChangeServiceConfig
        /// to keep those settings and change only the path.
        /// </summary>
        const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        // Constants for starting and stopping services
        const int SERVICE_STOP = 0x00000020;
        const int SERVICE_QUERY_STATUS = 0x00000004;
        const int SERVICE_ALL_ACCESS = 983551;

        /// <summary>
        /// Matches the API's description record: one string pointer, marshaled as UTF-16.
        /// </summary>
        public struct SERVICE_DESCRIPTION
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDescription;
        }

        // Structure to represent service status
        public struct SERVICE_STATUS
        {
            /// <summary>
            /// Seven 32-bit fields in the order the native status structure uses; ControlService
            /// fills them through the ref argument, so their order must not change.
            /// </summary>
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        /// <summary>
        /// Installs or updates the service and then starts it; every failure ends in the catch
        /// block, which appends "Error: ..." to response.
        /// </summary>
        public static void InstallAndStart(string serviceName, string displayName, string fileName, StringBuilder response, string serviceDescription = null)
        {
            // The manager is opened before the file check, so the finally block also closes it
            // when the file is missing.
            IntPtr scmHandle = OpenSCManager(null, null, ScmAccessRights.AllAccess);
            IntPtr serviceHandle = IntPtr.Zero;
            try
            {
                // Checked before any manager change, so a missing executable leaves an existing
                // service untouched and is reported only through response and the log.
                if (!File.Exists(fileName))
                {
                    response.Append(fileName+ " not found in Installation Directory\n");
                    KMPUtility.Log.LogMessage(fileName + " not found in Installation Directory\n", false);
                    return; // if the file to be installed for service not found
                }
                // Quoting keeps a path with spaces, such as C:\Program Files\App\svc.exe, from
                // being read as the program C:\Program with arguments.
                string quotedPath = "\"" + fileName + "\"";

                // Any failure to open, not only a missing service, leads to a creation attempt.
                serviceHandle = OpenService(scmHandle, serviceName, ServiceAccessRights.AllAccess);
                if (serviceHandle == IntPtr.Zero)
                {
                    // Creates an own-process service with automatic start and normal error
                    // control; the null account name makes it run as LocalSystem.
                    serviceHandle = CreateService(scmHandle, serviceName, displayName, ServiceAccessRights.AllAccess,
                        SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, quotedPath,
                        null, IntPtr.Zero, null, null, null);

                    if (serviceHandle == IntPtr.Zero)
                    {
                        KMPUtility.Log.LogMessage("Failed to install service\n", false);
                        // The exception is caught below, so the failure is logged twice and
                        // reported in response.
                        throw new ApplicationException("Failed to install service\n");
                    }

                    KMPUtility.Log.LogMessage("Installed successfully\n", false);
                    response.Append("Installed successfully\n");

                }
                else
                {
                    // Service exists, so update the existing service's binary path.
                    // In this example, we change it to quoted.
                    if (!ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE,
                                                                SERVICE_NO_CHANGE,
                                                                SERVICE_NO_CHANGE,
                                                                quotedPath, null, IntPtr.Zero,
                                                                null, null, null, null))
                    {
                        KMPUtility.Log.LogMessage("Failed to update service binary path\n", false);
                        throw new ApplicationException("Failed to update service binary path\n");
                    }

                    // Unlike the creation path, an update is only logged and adds nothing to
                    // response.
                    KMPUtility.Log.LogMessage("Service binary path updated to quoted path\n", false);
                }

                // Applied only when a non-empty description is supplied; the call's result is not
                // checked, so a failed description change does not prevent the start.
                if (!String.IsNullOrEmpty(serviceDescription))
                {
                    SERVICE_DESCRIPTION serviceDescriptionStruct = new SERVICE_DESCRIPTION() { lpDescription = serviceDescription };
                    // Info level 1 selects the description setting, matching the
                    // SERVICE_DESCRIPTION argument.
                    ChangeServiceConfig2(serviceHandle, 1, ref serviceDescriptionStruct);
                }

                KMPUtility.Log.LogMessage("Starting the service...\n", false);
                response.Append("Starting the service...\n");
                // StartService fails for a service that is already running, so updating a running
                // service ends in the error path below.
                if (StartService(serviceHandle, 0, IntPtr.Zero))
                {
                    KMPUtility.Log.LogMessage("Service started successfully...\n", false);
                    response.Append("Service started successfully...\n");

                }
                else
                {
                    KMPUtility.Log.LogMessage("Failed to start service\n", false);
                    throw new ApplicationException("Failed to start service\n");

                }
            }
            catch (Exception ex)
            {

                // Collects both the failures thrown above and exceptions from .NET calls, so the
                // caller receives them as text in response.
                KMPUtility.Log.LogMessage("Error: " + ex.Message + "\n", false);
                response.Append("Error: " + ex.Message + "\n");
            }
            finally
            {
                if (serviceHandle != IntPtr.Zero)
                    CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scmHandle);
            }
        }
    }
}
