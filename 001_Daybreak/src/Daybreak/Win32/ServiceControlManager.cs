/*
 * Creates and deletes Windows services through platform invoke into the Advapi32 service control
 * manager API. CreateService opens the active services database and registers an own-process
 * service. It then optionally sets the service's description and an unrestricted SID type through
 * ChangeServiceConfig2W, running the SID step only if the description step did not fail.
 * DeleteService opens the database and the named service and marks the service for deletion. Both
 * methods close every handle they opened on each path, and they report failures as a logged Win32
 * error code plus a false return.
 */
using Daybreak.Core;
using System;
using System.Runtime.InteropServices;

namespace Daybreak.Win32
{
    /// <summary>
    /// Based off of Microsoft's SC tool (https://github.com/dotnet/runtime/blob/master/src/libraries/System.ServiceProcess.ServiceController/src/System/ServiceProcess/ScServiceInstaller.cs)
    /// </summary>
    public class ServiceControlManager
    {
        private const UInt32 SC_MANAGER_CREATE_SERVICE = 0x00000002;
        private const UInt32 SERVICE_ALL_ACCESS = 0xF01FF;
        private const UInt32 SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const UInt32 SERVICE_AUTO_START = 0x00000002;
        private const UInt32 SERVICE_DEMAND_START = 0x00000003;
        private const UInt32 SERVICE_ERROR_IGNORE = 0x00000000;
        private const UInt32 SERVICE_ERROR_NORMAL = 0x00000001;
        private const UInt32 SERVICE_CONFIG_DESCRIPTION = 0x00000001;
        private const UInt32 SERVICE_CONFIG_SERVICE_SID_INFO = 0x00000005;
        private const UInt32 SERVICE_SID_TYPE_UNRESTRICTED = 0x00000001;

        /// <summary>
        /// Database name that both methods pass to OpenSCManager.
        /// </summary>
        public const String SERVICES_ACTIVE_DATABASE = "ServicesActive";

        /// <summary>
        /// Returns IntPtr.Zero on failure. SetLastError = true is what makes
        /// Marshal.GetLastWin32Error meaningful in the log messages below.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern IntPtr OpenSCManager(
            string? lpMachineName,
            string? lpDatabaseName,
            uint dwDesiredAccess);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern IntPtr CreateService(
            IntPtr hSCManager,
            string lpServiceName,
            string lpDisplayName,
            uint dwDesiredAccess,
            uint dwServiceType,
            uint dwStartType,
            uint dwErrorControl,
            string lpBinaryPathName,
            string? lpLoadOrderGroup,
            nint lpdwTagId,
            string? lpDependencies,
            string? lpServiceStartName,
            string? lpPassword);

        /// <summary>
        /// Writes the optional configuration block selected by dwInfoLevel; lpInfo must point at
        /// the unmanaged structure matching that level.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern Boolean ChangeServiceConfig2W(IntPtr hService, UInt32 dwInfoLevel, IntPtr lpInfo);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern IntPtr OpenService(
            IntPtr hSCManager,
            string lpServiceName,
            uint dwDesiredAccess);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern Boolean DeleteService(
            IntPtr hService);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern Boolean CloseServiceHandle(
            IntPtr hSCObject);

        /// <summary>
        /// autoStart chooses automatic over demand start, and ignoreErrors chooses the
        /// error-control level. useVirtualAccount runs the service as NT
        /// SERVICE\&lt;serviceName&gt;, and a null localisedDescription skips the description step.
        /// </summary>
        public static Boolean CreateService(
            String serviceName,
            String binaryPath,
            Boolean autoStart,
            Boolean ignoreErrors,
            Boolean useVirtualAccount,
            Boolean needsUnrestrictedSidType,
            String? localisedName,
            String? localisedDescription)
        {
            // Only SC_MANAGER_CREATE_SERVICE access is requested, which is enough to register a
            // new service.
            IntPtr databaseHandle = ServiceControlManager.OpenSCManager(null, ServiceControlManager.SERVICES_ACTIVE_DATABASE, ServiceControlManager.SC_MANAGER_CREATE_SERVICE);
            if (databaseHandle == IntPtr.Zero)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to open service control manager.  [{Marshal.GetLastWin32Error()}]");
                return false;
            }

            // Resolves to the extern overload because the first argument is an IntPtr. The binary
            // path is quoted so that a path containing spaces is read as one executable, and the
            // password stays null even when a virtual account is used.
            IntPtr serviceHandle = ServiceControlManager.CreateService(
                databaseHandle,
                serviceName,
                localisedName!, // We need to allow this to be null, but C# doesn't handle this very well
                ServiceControlManager.SERVICE_ALL_ACCESS,
                ServiceControlManager.SERVICE_WIN32_OWN_PROCESS,
                autoStart ? ServiceControlManager.SERVICE_AUTO_START : ServiceControlManager.SERVICE_DEMAND_START,
                ignoreErrors ? ServiceControlManager.SERVICE_ERROR_IGNORE : ServiceControlManager.SERVICE_ERROR_NORMAL,
                $"\"{binaryPath}\"",
                null,
                IntPtr.Zero,
                null,
                useVirtualAccount ? $"NT SERVICE\\{serviceName}" : null,
                null);

            if (serviceHandle == IntPtr.Zero)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to create service '{serviceName}'.  [{Marshal.GetLastWin32Error()}]");
                // The service was not created, so only the database handle is open and needs
                // closing.
                ServiceControlManager.CloseServiceHandle(databaseHandle);
                return false;
            }

            // success starts as true, so the description step runs whenever a description is
            // given; the SID step then runs only if that step did not fail.
            Boolean success = true;
            if (success && localisedDescription != null)
            {
                // The block is sized for SERVICE_DESCRIPTION and filled by StructureToPtr, which
                // makes an unmanaged copy of the description string.
                IntPtr serviceDescription = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_DESCRIPTION)));
                Marshal.StructureToPtr(new SERVICE_DESCRIPTION
                {
                    lpDescription = localisedDescription,
                }, serviceDescription, false);

                success = ServiceControlManager.ChangeServiceConfig2W(serviceHandle, ServiceControlManager.SERVICE_CONFIG_DESCRIPTION, serviceDescription);
                
                if (!success)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to set service description.  [{Marshal.GetLastWin32Error()}]");
                }

                // DestroyStructure frees that unmanaged string copy. It has to run before
                // FreeHGlobal, which releases the block that holds the pointer to the string.
                Marshal.DestroyStructure(serviceDescription, typeof(SERVICE_DESCRIPTION));
                Marshal.FreeHGlobal(serviceDescription);
            }

            if (success && needsUnrestrictedSidType)
            {
                IntPtr sidInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_SID_INFO)));
                Marshal.StructureToPtr(new SERVICE_SID_INFO
                {
                    dwServiceSidType = ServiceControlManager.SERVICE_SID_TYPE_UNRESTRICTED,
                }, sidInfo, false);

                success = ServiceControlManager.ChangeServiceConfig2W(serviceHandle, ServiceControlManager.SERVICE_CONFIG_SERVICE_SID_INFO, sidInfo);
                if (!success)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to set service SID type.  [{Marshal.GetLastWin32Error()}]");
                }

                // The SID-info block is released after the call, whatever the call returned.
                Marshal.FreeHGlobal(sidInfo);
            }

            // Reached on both success and configuration failure; the service handle is closed
            // before the manager handle it was opened from.
            ServiceControlManager.CloseServiceHandle(serviceHandle);
            ServiceControlManager.CloseServiceHandle(databaseHandle);
            return success;
        }

        public static Boolean DeleteService(String serviceName)
        {
            // Opened with the same access that CreateService uses, while the service itself is
            // opened below with SERVICE_ALL_ACCESS.
            IntPtr databaseHandle = ServiceControlManager.OpenSCManager(null, ServiceControlManager.SERVICES_ACTIVE_DATABASE, ServiceControlManager.SC_MANAGER_CREATE_SERVICE);
            if (databaseHandle == IntPtr.Zero)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to open service control manager.  [{Marshal.GetLastWin32Error()}]");
                return false;
            }

            IntPtr serviceHandle = ServiceControlManager.OpenService(databaseHandle, serviceName, ServiceControlManager.SERVICE_ALL_ACCESS);
            if (serviceHandle == IntPtr.Zero)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to open service.  [{Marshal.GetLastWin32Error()}]");
                ServiceControlManager.CloseServiceHandle(databaseHandle);
                return false;
            }

            // Calls the extern DeleteService(IntPtr) overload, which the IntPtr argument selects,
            // rather than this method recursively.
            if (!DeleteService(serviceHandle))
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to delete service.  [{Marshal.GetLastWin32Error()}]");
                ServiceControlManager.CloseServiceHandle(serviceHandle);
                ServiceControlManager.CloseServiceHandle(databaseHandle);
                return false;
            }

            // A service marked for deletion is removed only once its open handles are closed, so
            // closing serviceHandle here is part of removing it.
            ServiceControlManager.CloseServiceHandle(serviceHandle);
            ServiceControlManager.CloseServiceHandle(databaseHandle);
            return true;
        }
    }
}
