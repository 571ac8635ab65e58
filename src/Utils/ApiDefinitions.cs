/*
 * Each extern mirrors a native export, and the structs use sequential layout so their fields line
 * up with the native structures they are passed as. The Lsa* calls return NTSTATUS codes, which
 * LsaNtStatusToWinError turns into Win32 error numbers. The netapi32 and iphlpapi calls return
 * Win32 or NET_API_STATUS codes directly. A policy handle opened by LsaOpenPolicy must be given
 * back to LsaClose, and the buffer that DsGetDcName allocates must be given back to
 * NetApiBufferFree.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ADPermissionsReporter.Utils
{
    /// <summary>
    /// P/Invoke declarations for the advapi32 (LSA, LookupAccountSid), netapi32 (DsGetDcName,
    /// domain join) and iphlpapi (adapter renew/release) calls used by NativeSecurity and
    /// NativeNetwork. Windows only.
    /// </summary>
    public static class ApiDefinitions
    {
        #region advapi32

        /// <summary>
        /// cchName and cchReferencedDomainName go in as the capacities of the two StringBuilders
        /// and come back as the lengths written, or as the sizes needed when the call fails for
        /// lack of room. SetLastError lets the caller read that failure through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool LookupAccountSid(string lpSystemName, byte[] Sid, StringBuilder lpName, ref uint cchName, StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, LSA_POLICY_ACCESS_MASK DesiredAccess, ref IntPtr PolicyHandle);

        /// <summary>
        /// UserRights is a single structure passed by reference, so one call hands over one right.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint LsaAddAccountRights(IntPtr PolicyHandle, byte[] AccountSid, ref LSA_UNICODE_STRING UserRights, uint CountOfRights);

        [DllImport("advapi32.dll")]
        public static extern uint LsaClose(IntPtr ObjectHandle);

        [DllImport("advapi32.dll")]
        public static extern uint LsaNtStatusToWinError(uint Status);

        /// <summary>
        /// Length and MaximumLength count bytes, not characters: for a three-letter right, Length
        /// is 6, and MaximumLength is 8 with the terminating null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Buffer;
        }

        /// <summary>
        /// LsaOpenPolicy does not use these members, so a zeroed instance is what gets passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_OBJECT_ATTRIBUTES
        {
            public uint Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// The flags combine bitwise: POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES gives 0x810.
        /// </summary>
        [Flags]
        public enum LSA_POLICY_ACCESS_MASK : uint
        {
            POLICY_CREATE_ACCOUNT = 0x00000010,
            POLICY_LOOKUP_NAMES = 0x00000800
        }

        public enum SID_NAME_USE : int
        {
            SidTypeUser = 1,
            SidTypeGroup = 2,
            SidTypeDomain = 3,
            SidTypeAlias = 4,
            SidTypeWellKnownGroup = 5,
            SidTypeDeletedAccount = 6,
            SidTypeInvalid = 7,
            SidTypeUnknown = 8,
            SidTypeComputer = 9,
            SidTypeLabel = 10,
            SidTypeLogonSession = 11
        }

        #endregion

        #region netapi32

        /// <summary>
        /// Flags is an int while DsGetDcNameFlags is a uint, so DS_RETURN_FLAT_NAME (0x80000000)
        /// needs an unchecked cast to fit. On a return of 0, DomainControllerInfo points at a
        /// native buffer that must be released through NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint DsGetDcName(string ComputerName, string DomainName, IntPtr DomainGuid, string SiteName, int Flags, out IntPtr DomainControllerInfo);

        [DllImport("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern NET_API_STATUS NetJoinDomain(string lpServer, string lpDomain, string lpAccountOU, string lpAccount, string lpPassword, uint fJoinOptions);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern NET_API_STATUS NetUnjoinDomain(string lpServer, string lpAccount, string lpPassword, uint fUnjoinOptions);

        /// <summary>
        /// Only two codes are named here; any other status still arrives, as an unnamed numeric
        /// value of this enum.
        /// </summary>
        public enum NET_API_STATUS : uint
        {
            NERR_SUCCESS = 0,
            NERR_ACCT_EXISTS = 2224
        }

        /// <summary>
        /// Options are ORed together: NETSETUP_JOIN_DOMAIN | NETSETUP_ACCT_CREATE is 0x3.
        /// </summary>
        [Flags]
        public enum JoinInitOptions : uint
        {
            NETSETUP_JOIN_DOMAIN = 0x00000001,
            NETSETUP_ACCT_CREATE = 0x00000002,
            NETSETUP_DOMAIN_JOIN_IF_JOINED = 0x00000020
        }

        /// <summary>
        /// The DS_IS_* flags say what form the given domain name is in, and the DS_RETURN_* flags
        /// choose the form of the names returned.
        /// </summary>
        [Flags]
        public enum DsGetDcNameFlags : uint
        {
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_IS_FLAT_NAME = 0x00010000,
            DS_IS_DNS_NAME = 0x00020000,
            DS_RETURN_DNS_NAME = 0x40000000,
            DS_RETURN_FLAT_NAME = 0x80000000
        }

        #endregion

        #region iphlpapi

        /// <summary>
        /// When dwOutBufLen is too small, the call fails with ERROR_INSUFFICIENT_BUFFER and writes
        /// the size it needs, so a caller can ask first and then allocate.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetInterfaceInfo(IntPtr pIfTable, ref uint dwOutBufLen);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint IpRenewAddress(ref IP_ADAPTER_INDEX_MAP AdapterInfo);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint IpReleaseAddress(ref IP_ADAPTER_INDEX_MAP AdapterInfo);

        /// <summary>
        /// Name is stored inline as 128 Unicode characters, so the struct is 4 + 256 = 260 bytes,
        /// matching the entries of the interface table.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IP_ADAPTER_INDEX_MAP
        {
            public int Index;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Name;
        }

        #endregion
    }
}
