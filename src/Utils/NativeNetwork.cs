/*
 * Wraps Win32 networking calls declared in ApiDefinitions for three jobs: locating a domain
 * controller to translate a domain name between its NetBIOS and DNS forms, releasing and renewing
 * DHCP addresses on each adapter that GetInterfaceInfo reports, and joining a machine to a domain
 * or removing it. Every public method is static and keeps no state between calls. All of the
 * name-translation overloads funnel into GetDomainControllerFromDomainName, and each release or
 * renew method first enumerates adapters through GetIPv4Interfaces and then acts on them one by
 * one. Native failures surface as Win32Exception carrying the status code, or as
 * ApplicationException during adapter enumeration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ADPermissionsReporter.Utils
{
    public class NativeNetwork
    {
        /// <summary>
        /// The true flag marks the input as a flat NetBIOS name, so the DomainName field of the
        /// locator result comes back in DNS form, such as "CORP" giving "corp.example.com".
        /// </summary>
        public static string GetDnsDomainNameFromNetbiosDomainName(string NetbiosDomain)
        {
            return GetDomainControllerFromDomainName(NetbiosDomain, null, true).DomainName;
        }
        public static string GetDnsDomainNameFromNetbiosDomainName(string NetbiosDomain, string ComputerName)
        {
            return GetDomainControllerFromDomainName(NetbiosDomain, ComputerName, true).DomainName;
        }
        /// <summary>
        /// Passing false marks the input as a DNS name, so DomainName comes back in its flat
        /// NetBIOS form.
        /// </summary>
        public static string GetNetbiosDomainNameFromDnsDomainName(string DnsDomain)
        {
            return GetDomainControllerFromDomainName(DnsDomain, null, false).DomainName;
        }
        public static string GetNetbiosDomainNameFromDnsDomainName(string DnsDomain, string ComputerName)
        {
            return GetDomainControllerFromDomainName(DnsDomain, ComputerName, false).DomainName;
        }

        public static DomainControllerInfo GetDomainControllerFromNetbiosDomainName(string NetbiosDomain)
        {
            return GetDomainControllerFromDomainName(NetbiosDomain, null, true);
        }
        public static DomainControllerInfo GetDomainControllerFromNetbiosDomainName(string NetbiosDomain, string Computer)
        {
            return GetDomainControllerFromDomainName(NetbiosDomain, Computer, true);
        }
        /// <summary>
        /// Returns the whole locator result. When ComputerName is given, the lookup first runs on
        /// that computer, and a failure there falls back silently to a lookup on the local
        /// computer. Only a failure of that local lookup is thrown, as Win32Exception.
        /// </summary>
        public static DomainControllerInfo GetDomainControllerFromDomainName(string Domain, string ComputerName, bool IsNetbiosDomainName)
        {
            IntPtr RetVal = default;
            DomainControllerInfo Dci = new DomainControllerInfo();

            // DS_DIRECTORY_SERVICE_PREFERRED is kept in both branches. The other two flags state
            // the format of the input and ask for the opposite format, so DomainName in the result
            // holds the converted name.
            var Flags = ApiDefinitions.DsGetDcNameFlags.DS_DIRECTORY_SERVICE_PREFERRED;
            Flags = IsNetbiosDomainName ? Flags | ApiDefinitions.DsGetDcNameFlags.DS_IS_FLAT_NAME | ApiDefinitions.DsGetDcNameFlags.DS_RETURN_DNS_NAME : Flags | ApiDefinitions.DsGetDcNameFlags.DS_IS_DNS_NAME | ApiDefinitions.DsGetDcNameFlags.DS_RETURN_FLAT_NAME;

            try
            {
                IntPtr DomainGuid = IntPtr.Zero;
                // The remote call runs only when ComputerName is non-empty. A non-zero status here
                // is not thrown; it drops through to the local call below.
                if (!string.IsNullOrEmpty(ComputerName) && ApiDefinitions.DsGetDcName(ComputerName, Domain, DomainGuid, null, (int)Flags, out RetVal) == 0u)
                {
                    // PtrToStructure copies the native fields, strings included, into the managed
                    // Dci object, so Dci stays usable after the finally block frees the native
                    // buffer.
                    Marshal.PtrToStructure(RetVal, Dci);
                    return Dci;
                }
                var NativeStatus = ApiDefinitions.DsGetDcName(null, Domain, DomainGuid, null, (int)Flags, out RetVal);
                if (NativeStatus != 0u)
                {
                    throw new Win32Exception(Convert.ToInt32(NativeStatus));
                }
                Marshal.PtrToStructure(RetVal, Dci);
                return Dci;
            }
            finally
            {
                // This runs on every exit path, including the throw, so the buffer returned by
                // DsGetDcName is released exactly once. IntPtr.Zero means no buffer was returned.
                if (RetVal != IntPtr.Zero)
                {
                    ApiDefinitions.NetApiBufferFree(RetVal);
                }
            }
        }

        /// <summary>
        /// Mirrors the native DOMAIN_CONTROLLER_INFO layout field for field, with Unicode strings.
        /// Reordering or retyping a field would misalign every later field when PtrToStructure
        /// fills it. It is a class because the PtrToStructure(IntPtr, object) overload used above
        /// fills an existing reference-type instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class DomainControllerInfo
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public int DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public int Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        /// <summary>
        /// When requested, the release runs to completion with the same ContinueOnError setting,
        /// and only then is the adapter list read again for renewal. With ContinueOnError set,
        /// non-zero statuses are ignored and every adapter is tried; otherwise the first failure
        /// throws and the remaining adapters are skipped.
        /// </summary>
        public static void RenewIpAddresses(bool Release, bool ContinueOnError)
        {
            if (Release)
            {
                ReleaseIpAddresses(ContinueOnError);
            }
            var Interfaces = GetIPv4Interfaces();
            for (int i = 0, loopTo = Interfaces.Count - 1; i <= loopTo; i++)
            {
                var Adapter = Interfaces[i];

                var NativeStatus = ApiDefinitions.IpRenewAddress(ref Adapter);
                // The list holds structs, so Adapter is a copy; writing it back keeps any change
                // that IpRenewAddress made through the ref parameter.
                Interfaces[i] = Adapter;
                if (NativeStatus != 0u && !ContinueOnError)
                {
                    throw new Win32Exception(Convert.ToInt32(NativeStatus));
                }
            }
        }
        /// <summary>
        /// Follows the same sequence as the two-argument overload, but any failing release or
        /// renewal throws at once.
        /// </summary>
        public static void RenewIpAddresses(bool Release)
        {
            if (Release)
            {
                ReleaseIpAddresses();
            }
            var Interfaces = GetIPv4Interfaces();

            for (int i = 0, loopTo = Interfaces.Count - 1; i <= loopTo; i++)
            {
                var Adapter = Interfaces[i];

                var NativeStatus = ApiDefinitions.IpRenewAddress(ref Adapter);
                Interfaces[i] = Adapter;
                if (NativeStatus != 0u)
                {
                    throw new Win32Exception(Convert.ToInt32(NativeStatus));
                }
            }
        }
        /// <summary>
        /// Releases each adapter's address in list order. A non-zero status throws unless
        /// ContinueOnError is true, in which case the loop carries on with the remaining adapters.
        /// </summary>
        public static void ReleaseIpAddresses(bool ContinueOnError)
        {
            var Interfaces = GetIPv4Interfaces();
            for (int i = 0, loopTo = Interfaces.Count - 1; i <= loopTo; i++)
            {
                var Adapter = Interfaces[i];

                var NativeStatus = ApiDefinitions.IpReleaseAddress(ref Adapter);
                Interfaces[i] = Adapter;
                if (NativeStatus != 0u && !ContinueOnError)
                {
                    throw new Win32Exception(Convert.ToInt32(NativeStatus));
                }
            }
        }
        /// <summary>
        /// In this strict form, the first non-zero status throws and the adapters after it keep
        /// their addresses.
        /// </summary>
        public static void ReleaseIpAddresses()
        {
            var Interfaces = GetIPv4Interfaces();
            for (int i = 0, loopTo = Interfaces.Count - 1; i <= loopTo; i++)
            {
                var Adapter = Interfaces[i];

                var NativeStatus = ApiDefinitions.IpReleaseAddress(ref Adapter);
                Interfaces[i] = Adapter;
                if (NativeStatus != 0u)
                {
                    throw new Win32Exception(Convert.ToInt32(NativeStatus));
                }
            }
        }

        /// <summary>
        /// Uses the two-call pattern of GetInterfaceInfo: the first call, with no buffer, only
        /// reports the needed size in BufferSize, and the second call fills a buffer of that size.
        /// </summary>
        private static List<ApiDefinitions.IP_ADAPTER_INDEX_MAP> GetIPv4Interfaces()
        {
            uint BufferSize = 0u;
            var Interfaces = new List<ApiDefinitions.IP_ADAPTER_INDEX_MAP>();

            switch (ApiDefinitions.GetInterfaceInfo(IntPtr.Zero, ref BufferSize))
            {
                case 122: // Expected ERROR_INSUFFICIENT_BUFFER
                    {
                        // AllocHGlobal memory is unmanaged, so the finally below frees it even
                        // when the second call or the parsing throws. Entries are copied into
                        // managed structs before that happens, so the returned list does not
                        // depend on the buffer.
                        var Buffer = Marshal.AllocHGlobal(Convert.ToInt32(BufferSize));
                        try
                        {
                            if (ApiDefinitions.GetInterfaceInfo(Buffer, ref BufferSize) != 0u)
                            {
                                throw new ApplicationException("GetInterfaceInfo API failed - the last error reported was: " + new Win32Exception().Message);
                            }

                            int Offset = 0;
                            int NumInterfaces = Marshal.ReadInt32(Buffer, Offset); // First 4 bytes of the Buffer are the number of entries in this structure

                            Offset += 4; // NumAdapters is 4 bytes - note no need to worry about alignment for AdapterIndex(), since elements are WORD aligned

                            for (int i = 0, loopTo = NumInterfaces - 1; i <= loopTo; i++)
                            {
                                // Each entry is copied from Buffer plus Offset, so with N adapters
                                // the entries start at 4, 4 + size, 4 + 2 x size and so on, where
                                // size is the marshaled size of IP_ADAPTER_INDEX_MAP.
                                Interfaces.Add((ApiDefinitions.IP_ADAPTER_INDEX_MAP)Marshal.PtrToStructure(new IntPtr(Buffer.ToInt64() + Offset), typeof(ApiDefinitions.IP_ADAPTER_INDEX_MAP)));
                                Offset += Marshal.SizeOf(typeof(ApiDefinitions.IP_ADAPTER_INDEX_MAP));
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(Buffer);
                        }

                        return Interfaces;
                    }
                // ERROR_NO_DATA (232) means there are no adapters, so an empty list is returned
                // rather than an error.
                case 232:
                    {
                        return Interfaces;
                    }
                default:
                    {
                        // Any status from the sizing call other than 122 or 232 ends enumeration
                        // with an ApplicationException carrying the last Win32 error message.
                        throw new ApplicationException("Received unexpected result from initial call to GetInterfaceInfo API - the last error reported was: " + new Win32Exception().Message);
                    }
            }
        }
        /// <summary>
        /// Joins the local computer, because a null MachineName targets the computer running the
        /// code.
        /// </summary>
        public static void JoinToDomain(string DomainName, string DomainUsername, string DomainPassword)
        {
            JoinToDomain(DomainName, DomainUsername, DomainPassword, null);
        }
        public static void JoinToDomain(string DomainName, string DomainUsername, string DomainPassword, string MachineName)
        {
            // The first attempt creates the computer account on the machine named by MachineName
            // (null means the local computer).
            var NativeStatus = ApiDefinitions.NetJoinDomain(MachineName, DomainName, null, DomainUsername, DomainPassword, (uint)(ApiDefinitions.JoinInitOptions.NETSETUP_ACCT_CREATE | ApiDefinitions.JoinInitOptions.NETSETUP_JOIN_DOMAIN | ApiDefinitions.JoinInitOptions.NETSETUP_DOMAIN_JOIN_IF_JOINED));

            // if account already exists try using unsecure join
            if (NativeStatus == ApiDefinitions.NET_API_STATUS.NERR_ACCT_EXISTS)
            {
                // Dropping NETSETUP_ACCT_CREATE makes the retry join through the computer account
                // that already exists instead of creating one.
                NativeStatus = ApiDefinitions.NetJoinDomain(MachineName, DomainName, null, DomainUsername, DomainPassword, (uint)(ApiDefinitions.JoinInitOptions.NETSETUP_JOIN_DOMAIN | ApiDefinitions.JoinInitOptions.NETSETUP_DOMAIN_JOIN_IF_JOINED));
            }

            // raise pinvoke exception if we didn't succeed at this point
            if (NativeStatus != ApiDefinitions.NET_API_STATUS.NERR_SUCCESS)
            {
                // Reached when the first attempt fails for a reason other than an existing
                // account, or when the retry fails; the exception carries the final status.
                throw new Win32Exception((int)NativeStatus);
            }
        }
        /// <summary>
        /// Any non-success status from NetUnjoinDomain is raised as a Win32Exception with that
        /// status as its error code.
        /// </summary>
        public static void RemoveFromDomain(string MachineName, string DomainOrLocalUsername, string DomainOrLocalPassword)
        {
            // 4u (NETSETUP_ACCT_DELETE) disables the computer account in the domain.
            var NativeStatus = ApiDefinitions.NetUnjoinDomain(MachineName, DomainOrLocalUsername, DomainOrLocalPassword, 4u);
            if (NativeStatus != ApiDefinitions.NET_API_STATUS.NERR_SUCCESS)
            {
                throw new Win32Exception((int)NativeStatus);
            }
        }
    }
}
