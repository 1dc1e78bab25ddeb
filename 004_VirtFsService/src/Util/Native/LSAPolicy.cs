/*
 * Holds an LSA policy handle for the local system and uses it to store private data and to grant
 * the service logon right to an account. The constructor opens the handle, the instance methods
 * pass it to advapi32 calls, and Dispose or the finalizer closes it. NTSTATUS results are
 * converted with LsaNtStatusToWinError before being thrown as exceptions. After disposal the
 * handle field is zero, so later calls pass a zero handle.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using VirtFsService.Util.Native;

namespace VirtFsService.Util.Native
{
    public class LSAPolicy: IDisposable
    {
        /// <summary>
        /// Access rights for LsaOpenPolicy, one bit each; the constructor casts the combined value
        /// to int.
        /// </summary>
        [Flags]
        public enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        #region API DLLImports

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaStorePrivateData(
            IntPtr policyHandle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler")]
            string KeyName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler")]
            string PrivateData);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            LSA_UNICODE_STRING[] UserRights,
            uint CountOfRights);

        [DllImport("advapi32.dll")]
        private static extern long LsaClose(IntPtr ObjectHandle);

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaOpenPolicy(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler")]
            ref string SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            int DesiredAccess,
            out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ConvertStringSidToSid(
            string StringSid,
            out IntPtr ptrSid
        );

        [DllImport("advapi32.dll")]
        private static extern uint LsaNtStatusToWinError(uint status);

        #endregion

        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        private IntPtr policy = IntPtr.Zero;
        private const int SECURITY_MAX_SID_SIZE = 68;
        private string SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";

        #region Constructors

        /// <summary>
        /// Requests all thirteen flags of the enum, which combine to 0x1FFF.
        /// </summary>
        public LSAPolicy()
            : this(LSAPolicy.LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION |
                   LSAPolicy.LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
                   LSAPolicy.LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
                   LSAPolicy.LSA_AccessPolicy.POLICY_TRUST_ADMIN |
                   LSAPolicy.LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
                   LSAPolicy.LSA_AccessPolicy.POLICY_CREATE_SECRET |
                   LSAPolicy.LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
                   LSAPolicy.LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
                   LSAPolicy.LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
                   LSAPolicy.LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
                   LSAPolicy.LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                   LSAPolicy.LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
                   LSAPolicy.LSA_AccessPolicy.POLICY_NOTIFICATION)
        {
        }

        public LSAPolicy(LSA_AccessPolicy access)
        {
            // A null system name opens the policy of the local computer, and the object attributes
            // are passed with every field zero or null.
            string system = null;
            var objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            objectAttributes.Length = 0;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.Attributes = 0;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;

            // LsaOpenPolicy fills policy through the out parameter. Its NTSTATUS is converted to a
            // Win32 code, so zero means success.
            var ret = LsaNtStatusToWinError(LsaOpenPolicy(ref system, ref objectAttributes, (int)access,
                out policy));

            if (ret != 0)
                throw new Win32Exception((int)ret, "OpenPolicy failed: ");
        }

        /// <summary>
        /// Closes the handle if Dispose was never called; Dispose suppresses this finalizer once
        /// the handle is closed.
        /// </summary>
        ~LSAPolicy()
        {
            Dispose(false);
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // Zeroing policy after LsaClose makes any repeated call do nothing.
            if (policy != IntPtr.Zero)
            {
                LsaClose(policy);
                policy = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Both strings go through the LSAStringMarshaler custom marshaler declared on
        /// LsaStorePrivateData. A nonzero converted status throws, with the Win32 code in the
        /// message.
        /// </summary>
        public void StorePrivateData(string key, string value)
        {
            var ret = LsaNtStatusToWinError(LsaStorePrivateData(policy, key, value));

            if (ret != 0)
                throw new Exception("RetreivePrivateData failed: " + ret);
        }

        /// <summary>
        /// Converts a SID string to a binary SID, then adds SeServiceLogonRight to that account
        /// through the open policy. The binary SID is released in finally through
        /// RegistryUtil.LocalFree, on success and on failure.
        /// </summary>
        public void GrantServiceLogonRight(string userSid)
        {
            IntPtr pSid = IntPtr.Zero;

            try
            {
                // A SID string that cannot be converted throws with the saved last-error code
                // before any right is added.
                if (!ConvertStringSidToSid(userSid, out pSid))
					throw new Win32Exception(Marshal.GetLastWin32Error());

				LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
                userRights[0] = new LSA_UNICODE_STRING();
                userRights[0].Buffer = Marshal.StringToHGlobalUni(SE_SERVICE_LOGON_NAME);
                // Length counts bytes without the terminator and MaximumLength includes it, so the
                // 19-character name gives 38 and 40.
                userRights[0].Length = (ushort)(SE_SERVICE_LOGON_NAME.Length * sizeof(char));
                userRights[0].MaximumLength = (ushort)((SE_SERVICE_LOGON_NAME.Length + 1) * sizeof(char));

                // The status is raw NTSTATUS, so it is converted before the Win32Exception is
                // built.
                uint res = LsaAddAccountRights(policy, pSid, userRights, 1);
			    if (res != 0)
				    throw new Win32Exception((int) LsaNtStatusToWinError(res));
			}
            finally
            {
                if (pSid != IntPtr.Zero)
                    RegistryUtil.LocalFree(pSid);
            }
        }

        #endregion
    }
}
