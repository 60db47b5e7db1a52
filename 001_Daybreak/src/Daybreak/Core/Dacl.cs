/*
 * Edits the access list of this process so that the desktop service, whatever account it runs
 * under, may ask who its IPC client is. The process's security descriptor is read and written
 * through a NativeObjectSecurity over the process handle, in the same way WindowsServiceSecurity
 * does it for services.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Daybreak.Core
{
    public static class Dacl
    {
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// Grants PROCESS_QUERY_LIMITED_INFORMATION on the current process to everyone. Where the
        /// platform has no process security descriptors (Mono off Windows), it logs a warning and
        /// returns, so the connection attempt that follows still runs.
        /// </summary>
        public static void AddQueryLimitedInformationPerm()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    var security = new ProcessSecurity(process.SafeHandle);
                    security.AddAccessRule(new ProcessAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        PROCESS_QUERY_LIMITED_INFORMATION, AccessControlType.Allow));
                    security.Persist(process.SafeHandle);
                }
            }
            catch (PlatformNotSupportedException e)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Warning, $"Cannot change the process access list: {e.Message}");
            }
        }

        private class ProcessSecurity : NativeObjectSecurity
        {
            public ProcessSecurity(SafeHandle processHandle) : base(
                false,
                ResourceType.KernelObject,
                processHandle,
                AccessControlSections.Access)
            {
            }

            public void Persist(SafeHandle processHandle)
            {
                Persist(processHandle, AccessControlSections.Access);
            }

            public void AddAccessRule(ProcessAccessRule rule)
            {
                base.AddAccessRule(rule);
            }

            public override Type AccessRightType => typeof(int);

            public override Type AccessRuleType => typeof(ProcessAccessRule);

            public override Type AuditRuleType => throw new NotSupportedException();

            public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
                InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            {
                return new ProcessAccessRule(identityReference, accessMask, type);
            }

            public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
                InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
            {
                throw new NotSupportedException();
            }
        }

        private class ProcessAccessRule : AccessRule
        {
            public ProcessAccessRule(IdentityReference identity, int accessMask, AccessControlType type) :
                base(identity, accessMask, false, InheritanceFlags.None, PropagationFlags.None, type)
            {
            }
        }
    }
}
