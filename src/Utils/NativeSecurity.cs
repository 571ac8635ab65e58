/*
 * Resolves Windows security principals and grants logon rights through LSA and account-lookup
 * calls declared in ApiDefinitions. AddUserLogonRight turns an account name into a binary SID,
 * opens an LSA policy handle on the local or a named computer, adds one right to the account and
 * closes the handle on every path. TranslateSidToPrincipal works in the other direction: it sizes
 * and then fills name buffers with two LookupAccountSid calls and reduces the native SID_NAME_USE
 * to the smaller SidType set held in SecurityPrincipalInfo. Native failures are raised as
 * Win32Exception, or as ApplicationException with the Win32 message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ADPermissionsReporter.Utils
{
    public class NativeSecurity
    {
        public class SecurityPrincipalInfo
        {
            public SecurityIdentifier Sid { get; set; }
            public string Domain { get; set; }
            public string Name { get; set; }
            public SidType Type { get; set; }
            /// <summary>
            /// Joins domain and name with a backslash, so Domain "CORP" and Name "bob" give
            /// "CORP\bob". A null or empty Domain yields Name alone.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (!string.IsNullOrEmpty(Domain))
                    { return Domain + @"\" + Name; }
                    else
                    { return Name; }
                }
            }
            /// <summary>
            /// Values start at 1 and rise by one, so Computer is 2 and Capability is 7. This
            /// numbering belongs to the class, and TranslateSidToPrincipal maps native SID_NAME_USE
            /// values onto it through a switch, not a cast.
            /// </summary>
            public enum SidType : int
            {
                User = 1,
                Computer,
                Group,
                Domain,
                Other,
                Service,
                Capability
            }

            public SecurityPrincipalInfo()
            {
            }
            public SecurityPrincipalInfo(SecurityIdentifier PrincipalSid, string PrincipalDomain, string PrincipalName, SidType PrincipalType)
            {
                Sid = PrincipalSid;
                Name = PrincipalName;
                Domain = PrincipalDomain;
                Type = PrincipalType;
            }
        }

        public static void AddUserLogonRight(string Username, string LogonRight)
        {
            AddUserLogonRight(Username, LogonRight, null);
        }
        /// <summary>
        /// A ".\" prefix names a local account and is rewritten with MachineName when one is given,
        /// otherwise with the local computer name. For example, ".\svc" with MachineName "SRV1"
        /// becomes "SRV1\svc" before the name is resolved.
        /// </summary>
        public static void AddUserLogonRight(string Username, string LogonRight, string MachineName)
        {

            // Strip local username indicator if present
            if (Username.StartsWith(@".\"))
            {
                if (!string.IsNullOrEmpty(MachineName))
                {
                    Username = MachineName + @"\" + Username.Remove(0, 2);
                }
                else
                {
                    Username = Environment.MachineName + @"\" + Username.Remove(0, 2);
                }
            }

            // NTAccount.Translate resolves the name to a SID, and the binary form written into
            // bSid is what LsaAddAccountRights takes.
            var LogonSid = new SecurityIdentifier((new NTAccount(Username)).Translate(typeof(SecurityIdentifier)).Value);
            var bSid = new byte[LogonSid.BinaryLength];
            LogonSid.GetBinaryForm(bSid, 0);

            ApiDefinitions.LSA_UNICODE_STRING Host;
            // A default LSA string, left as is when MachineName is empty, makes LsaOpenPolicy open
            // the policy of the local computer.
            Host = default;
            if (!string.IsNullOrEmpty(MachineName))
            {
                Host = ConvertStringToLsaString(MachineName);
            }

            // Create the LSAPolicy object with rights to toggle logon types
            var ObjectAttributes = new ApiDefinitions.LSA_OBJECT_ATTRIBUTES() { Attributes = 0u };
            // Length must hold the marshaled size of the structure, and every pointer member is
            // zeroed because none is used when opening a policy.
            ObjectAttributes.Length = (uint)Marshal.SizeOf(ObjectAttributes);
            ObjectAttributes.ObjectName = IntPtr.Zero;
            ObjectAttributes.RootDirectory = IntPtr.Zero;
            ObjectAttributes.SecurityDescriptor = IntPtr.Zero;
            ObjectAttributes.SecurityQualityOfService = IntPtr.Zero;

            var hPolicy = IntPtr.Zero;
            try
            {
                // Open a policy object with permissions for creating/updating rights
                uint NativeStatus = ApiDefinitions.LsaNtStatusToWinError(ApiDefinitions.LsaOpenPolicy(ref Host, ref ObjectAttributes, ApiDefinitions.LSA_POLICY_ACCESS_MASK.POLICY_CREATE_ACCOUNT | ApiDefinitions.LSA_POLICY_ACCESS_MASK.POLICY_LOOKUP_NAMES, ref hPolicy));
                // LsaOpenPolicy returns an NTSTATUS, which LsaNtStatusToWinError has converted
                // into a Win32 code that Win32Exception can turn into a message. Zero means
                // success.
                if (NativeStatus != 0u)
                {
                    throw new ApplicationException("Error opening LSA policy: " + new Win32Exception((int)NativeStatus).Message);
                }

                var UserRights = ConvertStringToLsaString(LogonRight);
                // The count of 1 tells LSA that UserRights holds a single right string.
                NativeStatus = ApiDefinitions.LsaNtStatusToWinError(ApiDefinitions.LsaAddAccountRights(hPolicy, bSid, ref UserRights, 1u));
                if (NativeStatus != 0u)
                {
                    throw new ApplicationException("Error adding logon right " + LogonRight + " to user " + Username + " : " + new Win32Exception((int)NativeStatus).Message);
                }
            }
            finally
            {
                // hPolicy stays IntPtr.Zero when LsaOpenPolicy fails, so only an opened handle is
                // closed, including when adding the right throws.
                if (hPolicy != IntPtr.Zero)
                {
                    ApiDefinitions.LsaClose(hPolicy);
                }
            }
        }

        /// <summary>
        /// Length counts bytes of UTF-16 text, two per character, without a terminator, so
        /// "SeServiceLogonRight" with 19 characters gives Length 38.
        /// </summary>
        private static ApiDefinitions.LSA_UNICODE_STRING ConvertStringToLsaString(string OriginalString)
        {
            return new ApiDefinitions.LSA_UNICODE_STRING()
            {
                Buffer = OriginalString,
                Length = (ushort)(OriginalString.Length * 2),
                MaximumLength = (ushort)(OriginalString.Length * 2 + 1)
            };
        }

        public static SecurityPrincipalInfo TranslateSidToPrincipal(SecurityIdentifier Sid)
        {
            return TranslateSidToPrincipal(Sid, null);
        }
        /// <summary>
        /// A null or empty ComputerName looks the SID up on the local computer; a name sends the
        /// lookup to that computer.
        /// </summary>
        public static SecurityPrincipalInfo TranslateSidToPrincipal(SecurityIdentifier Sid, string ComputerName)
        {
            if (Sid is null)
            {
                throw new ArgumentException("No SID specified (Sid argument is Nothing)", nameof(Sid));
            }

            var SidBuffer = new byte[Sid.BinaryLength];
            Sid.GetBinaryForm(SidBuffer, 0);

            uint UserNamesBufSize = 0u; // Stored as Unicode when passed to API
            uint RefDomainNamesBufSize = 0u; // Stored as Unicode when passed to API
            ApiDefinitions.SID_NAME_USE SidUse; // SID structure to which the account name and domain name correspond
            if (!string.IsNullOrEmpty(ComputerName))
            {
                // This sizing call passes null buffers and ignores its result. It only writes the
                // required lengths, in characters, into the two size variables.
                ApiDefinitions.LookupAccountSid(ComputerName, SidBuffer, null, ref UserNamesBufSize, null, ref RefDomainNamesBufSize, out SidUse);
            }
            else
            {
                ApiDefinitions.LookupAccountSid(null, SidBuffer, null, ref UserNamesBufSize, null, ref RefDomainNamesBufSize, out SidUse);
            }
            // A zero name size means the sizing call reported nothing, so this Win32Exception
            // takes its code from the last Win32 error that call set.
            if (UserNamesBufSize == 0u)
            {
                throw new Win32Exception();
            }
            // The capacities come straight from the sizes reported above, so the second call has
            // room for both the name and the domain.
            var UserNames = new StringBuilder(Convert.ToInt32(UserNamesBufSize));
            var RefDomainNames = new StringBuilder(Convert.ToInt32(RefDomainNamesBufSize));
            if (!ApiDefinitions.LookupAccountSid(ComputerName, SidBuffer, UserNames, ref UserNamesBufSize, RefDomainNames, ref RefDomainNamesBufSize, out SidUse))
            {
                throw new Win32Exception();
            }

            SecurityPrincipalInfo.SidType GeneralSidType;
            // Groups, aliases and well-known groups all become Group, and any SID_NAME_USE not
            // named in this switch becomes Other.
            switch (SidUse)
            {
                case ApiDefinitions.SID_NAME_USE.SidTypeUser:
                    {
                        GeneralSidType = SecurityPrincipalInfo.SidType.User;
                        break;
                    }

                case ApiDefinitions.SID_NAME_USE.SidTypeGroup:
                case ApiDefinitions.SID_NAME_USE.SidTypeAlias:
                case ApiDefinitions.SID_NAME_USE.SidTypeWellKnownGroup:
                    {
                        GeneralSidType = SecurityPrincipalInfo.SidType.Group;
                        break;
                    }

                case ApiDefinitions.SID_NAME_USE.SidTypeDomain:
                    {
                        GeneralSidType = SecurityPrincipalInfo.SidType.Domain;
                        break;
                    }

                case ApiDefinitions.SID_NAME_USE.SidTypeComputer:
                    {
                        GeneralSidType = SecurityPrincipalInfo.SidType.Computer;
                        break;
                    }

                default:
                    {
                        GeneralSidType = SecurityPrincipalInfo.SidType.Other;
                        break;
                    }
            }

            return new SecurityPrincipalInfo(Sid, RefDomainNames.ToString(), UserNames.ToString(), GeneralSidType);
        }
    }
}
