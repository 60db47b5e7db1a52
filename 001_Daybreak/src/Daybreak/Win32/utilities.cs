/*
 * Windows helpers: byte-size formatting through Shlwapi with a plain fallback, and a
 * security-descriptor wrapper for a named Windows service. A WindowsServiceSecurity reads the
 * service's access list when constructed, takes new ServiceAccessRule entries in memory, and
 * writes them back only when Persist is called. Auditing rules are not supported.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Daybreak.Core;

namespace Daybreak.Win32 {
    public class Shlwapi {

        [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr StrFormatByteSize(
            long qdw,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszBuf,
            int cchBuf
        );

        public static string FormatByteSize(long number) {
            var builder = new StringBuilder(1024);
            // A zero pointer from StrFormatByteSize signals failure, and the fallback text is then
            // the raw count, for example "1536 bytes".
            if (StrFormatByteSize(number, builder, builder.Capacity) == IntPtr.Zero) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Error in StrFormatByteSizeW.");
                return $"{number} bytes";
            }

            return builder.ToString();
        }
    }

    public class WindowsServiceSecurity : NativeObjectSecurity {

        private readonly string _serviceName;

        /// <summary>
        /// The base constructor reads only the access-control section of the named service's
        /// descriptor.
        /// </summary>
        public WindowsServiceSecurity(string serviceName) : base(
            true,
            ResourceType.Service,
            serviceName,
            AccessControlSections.Access
        ) {
            _serviceName = serviceName;
        }

        public void Persist() {
            // Writes back only the access section, under the name given to the constructor, so
            // rules added before this call are not applied until it runs.
            Persist(_serviceName, AccessControlSections.Access);
        }

        public override Type AccessRightType => typeof(ServiceAccessRights);

        /// <summary>
        /// The base class calls this when building rule objects, for example from GetAccessRules,
        /// so they match AccessRuleType.
        /// </summary>
        public override AccessRule AccessRuleFactory(
            IdentityReference identityReference,
            Int32 accessMask,
            Boolean isInherited,
            InheritanceFlags inheritanceFlags,
            PropagationFlags propagationFlags,
            AccessControlType type) {
            return new ServiceAccessRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, type);
        }

        public override Type AccessRuleType => typeof(ServiceAccessRule);

        /// <summary>
        /// Exposes the protected base method, which merges the rule into the in-memory list without
        /// applying it.
        /// </summary>
        public void AddAccessRule(ServiceAccessRule rule) {
            base.AddAccessRule(rule);
        }

        /// <summary>
        /// Only the access section is read, so audit rules cannot be created.
        /// </summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, Int32 accessMask, Boolean isInherited,
            InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags) {
            throw new NotSupportedException();
        }

        public override Type AuditRuleType => throw new NotSupportedException();

        public class ServiceAccessRule : AccessRule {
            /// <summary>
            /// Builds an explicit rule with no inheritance, taking typed rights instead of a raw
            /// mask.
            /// </summary>
            public ServiceAccessRule(IdentityReference identity, ServiceAccessRights accessMask, AccessControlType type) :
                base(identity, (Int32) accessMask, false, InheritanceFlags.None, PropagationFlags.None, type) {
            }

            public ServiceAccessRule(
                IdentityReference identity,
                Int32 accessMask,
                Boolean isInherited,
                InheritanceFlags inheritanceFlags,
                PropagationFlags propagationFlags,
                AccessControlType flags
            ) : base(
                identity,
                accessMask,
                isInherited,
                inheritanceFlags,
                propagationFlags,
                flags
            ) {
            }
        }

        /// <summary>
        /// Each right is one bit, so rights combine: SERVICE_START | SERVICE_STOP is 48.
        /// </summary>
        [Flags]
        public enum ServiceAccessRights {
            SERVICE_QUERY_CONFIG = 1,
            SERVICE_CHANGE_CONFIG = 2,
            SERVICE_QUERY_STATUS = 4,
            SERVICE_ENUMERATE_DEPENDENTS = 8,
            SERVICE_START = 16,
            SERVICE_STOP = 32,
            SERVICE_PAUSE_CONTINUE = 64,
            SERVICE_INTERROGATE = 128,
            SERVICE_USER_DEFINED_CONTROL = 256
        }
    }
}
