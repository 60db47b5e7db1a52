/*
 * Grants the service-logon right to an account through the Local Security Authority, using
 * platform invoke into Advapi32. AddLogOnAsServiceRight first resolves the account name to a SID
 * with two LookupAccountName calls: one to get the buffer sizes and one to fill them. It requires
 * that SID to be a well-known group, opens the local policy store, adds the single right, and then
 * releases the SID memory and the policy handle. FixupServiceLogonRights is a fixed entry point
 * that applies this to NT SERVICE\ALL SERVICES and adds a log line when it fails. Failures are
 * reported through log messages and a false return.
 */
using Daybreak.Core;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Daybreak.Win32
{
    /// <summary>
    /// Provides methods to access the LSA.
    /// </summary>
    public class LocalSecurityAuthority
    {
        /// <summary>
        /// Right name passed to LsaAddAccountRights; its character count also sets the byte counts
        /// of the LSA_UNICODE_STRING built from it.
        /// </summary>
        private const String SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";
        private const UInt32 STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        private const UInt32 POLICY_VIEW_LOCAL_INFORMATION = 0x00000001;
        private const UInt32 POLICY_VIEW_AUDIT_INFORMATION = 0x00000002;
        private const UInt32 POLICY_GET_PRIVATE_INFORMATION = 0x00000004;
        private const UInt32 POLICY_TRUST_ADMIN = 0x00000008;
        private const UInt32 POLICY_CREATE_ACCOUNT = 0x00000010;
        private const UInt32 POLICY_CREATE_SECRET = 0x00000020;
        private const UInt32 POLICY_CREATE_PRIVILEGE = 0x00000040;
        private const UInt32 POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080;
        private const UInt32 POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100;
        private const UInt32 POLICY_AUDIT_LOG_ADMIN = 0x00000200;
        private const UInt32 POLICY_SERVER_ADMIN = 0x00000400;
        private const UInt32 POLICY_LOOKUP_NAMES = 0x00000800;
        private const UInt32 POLICY_NOTIFICATION = 0x00001000;
        /// <summary>
        /// Union of STANDARD_RIGHTS_REQUIRED with every POLICY_ flag above: 0x000F0000 | 0x00001FFF
        /// = 0x000F1FFF. This is requested when opening the policy, so the handle allows adding
        /// account rights.
        /// </summary>
        private const uint POLICY_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED
            | POLICY_VIEW_LOCAL_INFORMATION
            | POLICY_VIEW_AUDIT_INFORMATION
            | POLICY_GET_PRIVATE_INFORMATION
            | POLICY_TRUST_ADMIN
            | POLICY_CREATE_ACCOUNT
            | POLICY_CREATE_SECRET
            | POLICY_CREATE_PRIVILEGE
            | POLICY_SET_DEFAULT_QUOTA_LIMITS
            | POLICY_SET_AUDIT_REQUIREMENTS
            | POLICY_AUDIT_LOG_ADMIN
            | POLICY_SERVER_ADMIN
            | POLICY_LOOKUP_NAMES
            | POLICY_NOTIFICATION;

        /// <summary>
        /// Passed to LsaOpenPolicy zero-filled, with Length and all pointer fields left at zero.
        /// </summary>
        public struct LSA_OBJECT_ATTRIBUTES
        {
            public UInt32 Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public UInt32 Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Counted UTF-16 string in which Length and MaximumLength are byte counts, and Length
        /// excludes any terminator. Buffer is marshalled as a wide-character pointer.
        /// </summary>
        public struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String Buffer;
        }

        /// <summary>
        /// Returns an NTSTATUS value, 0 on success, instead of a Boolean. Non-zero results are
        /// translated with LsaNtStatusToWinError only to put a Win32 code in the log.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaOpenPolicy(
            ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            UInt32 DesiredAccess,
            out IntPtr PolicyHandle);

        /// <summary>
        /// Takes the SID as a raw pointer to the buffer filled by LookupAccountName, and the rights
        /// as an array of counted strings with their count.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3, ArraySubType = UnmanagedType.Struct)]
            LSA_UNICODE_STRING[] UserRights,
            UInt32 CountOfRights);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaClose(
            IntPtr ObjectHandle);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaNtStatusToWinError(
            UInt32 Status);

        /// <summary>
        /// Mirrors the native account type codes, numbered consecutively from 1, so
        /// SidTypeWellKnownGroup is 5. Only that value is accepted by AddLogOnAsServiceRight.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// When the SID or domain buffer is too small, it writes the sizes it needs into cbsid and
        /// cbdomainLength, and the sizing call below relies on this.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            [In, MarshalAs(UnmanagedType.LPTStr)] string lpSystemName,
            [In, MarshalAs(UnmanagedType.LPTStr)] string lpAccountName,
            IntPtr psid,
            ref Int32 cbsid,
            StringBuilder domainName,
            ref Int32 cbdomainLength,
            ref Int32 use);

        /// <summary>
        /// Grants SeServiceLogonRight to 'NT SERVICE\ALL SERVICES'
        /// </summary>
        public static void FixupServiceLogonRights()
        {
            Lumberjack.Log(Lumberjack.Severity.Debug, "Granting SeServiceLogonRight to 'NT SERVICE\\ALL SERVICES'.");
            // A false return has already been logged with its specific cause inside
            // AddLogOnAsServiceRight; this adds a general failure line.
            if (!AddLogOnAsServiceRight("NT SERVICE\\ALL SERVICES"))
            {
                Lumberjack.Log(Lumberjack.Severity.Error, "Failed! This may be due to a Group Policy configuration.");
            }
        }

        /// <summary>
        /// Grants SeServiceLogonRight
        /// </summary>
        /// <param name="accountName">The account name to grant the right to.</param>
        /// <returns>Success</returns>
        public static bool AddLogOnAsServiceRight(String accountName)
        {
            // Find out how big our SID needs to be.
            IntPtr sid = IntPtr.Zero;
            Int32 sidSize = 0;
            StringBuilder domainName = new StringBuilder();
            Int32 accountType = 0;
            Int32 domainNameSize = 0;

            // With a zero SID pointer and zero sizes this call cannot succeed, but it writes the
            // required SID and domain-name sizes back. Its result is not checked; only those sizes
            // are used.
            LookupAccountName(
                null,
                accountName,
                sid,
                ref sidSize,
                domainName,
                ref domainNameSize,
                ref accountType);

            // Allocate storage for the SID.
            sid = Marshal.AllocHGlobal(sidSize);

            // Get the SID.
            if (!LookupAccountName(
                null,
                accountName,
                sid,
                ref sidSize,
                domainName,
                ref domainNameSize,
                ref accountType))
            {
                // Reached when the second lookup fails, for example when the name does not resolve
                // to an account.
                Lumberjack.Log(Lumberjack.Severity.Error, "Error finding '" + accountName + "' user.");
                return false;
            }

            // Validate the account type.
            if (accountType != (int)SID_NAME_USE.SidTypeWellKnownGroup)
            {
                // Any resolved account that is not a well-known group, such as a user (1) or an
                // alias (4), is rejected here before the policy is opened.
                Lumberjack.Log(Lumberjack.Severity.Error, String.Format(
                    "Account returned is type {0} and not type {1}.",
                    accountType,
                    SID_NAME_USE.SidTypeWellKnownGroup));
                return false;
            }

            IntPtr policyHandle;
            // A zero-filled system name, with a null Buffer and Length 0, makes LsaOpenPolicy open
            // the policy of the local machine.
            LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();
            LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            UInt32 ntsResult;

            // Get a handle to the LSA security policy store. Specify that
            // YOU want to edit rights. 
            ntsResult = LsaOpenPolicy(
                ref systemName,
                ref objectAttributes,
                POLICY_ALL_ACCESS,
                out policyHandle);

            // 0 is STATUS_SUCCESS; any other NTSTATUS stops the method after logging its Win32
            // equivalent.
            if (ntsResult != 0)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, String.Format("Error opening LSA Policy object.  [{0}]", LsaNtStatusToWinError(ntsResult)));
                return false;
            }

            // Now that we have a handle to the policy store, set up the formatting needed to specify the SE policy we want to include.
            var userRight = new LSA_UNICODE_STRING
            {
                Buffer = SE_SERVICE_LOGON_NAME,
                Length = (UInt16)(SE_SERVICE_LOGON_NAME.Length * sizeof(char))
            };
            // For the 19-character SE_SERVICE_LOGON_NAME, Length is 19 * 2 = 38 bytes, and
            // MaximumLength adds room for one terminator, giving 40 bytes.
            userRight.MaximumLength = (UInt16)(userRight.Length + sizeof(char));
            LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[] { userRight };

            // Add the right to the account.
            ntsResult = LsaAddAccountRights(
                policyHandle,  // An open policy handle.
                sid,           // The SID.
                userRights,    // The desired right.
                1);            // Count of exact rights.

            // The returned result comes from LsaAddAccountRights alone; the cleanup calls below do
            // not change it.
            Boolean success = ntsResult == 0;
            if (ntsResult != 0)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, String.Format(
                    "Error granting '{0}' to '{1}'.  [{2}]", 
                    SE_SERVICE_LOGON_NAME, accountName, LsaNtStatusToWinError(ntsResult)));
            }

            // Cleanup.
            Marshal.FreeHGlobal(sid);
            // The SID buffer and policy handle are released only after LsaAddAccountRights,
            // because that call reads the SID through the pointer.
            LsaClose(policyHandle);

            return success;
        }
    }
}
