/*
 * Pure string helpers for Active Directory paths and queries, with no shared state. Distinguished
 * names are split only at commas that IsEscaped reports as unescaped, so a comma inside a value
 * such as "Smith\, John" is not taken as a separator. The RDN helpers assume two-letter attribute
 * types such as CN, OU and DC when they skip past "XX=". DC components are turned into dotted
 * domain names, and the escape helpers add or strip DN backslash escapes or LDAP filter hex
 * escapes. The remaining methods build LDAP filters for each ADObjectType and LDAP date strings.
 */
using ADPermissionsReporter.Models;
using System;
using System.Text;

namespace ADPermissionsReporter.Utils
{
    public class Paths
    {
        /// <summary>
        /// A character is escaped when an odd number of backslashes comes right before it, so in
        /// "a\\,b" the comma is a separator and in "a\,b" it is not.
        /// </summary>
        public static bool IsEscaped(string Text, int Index)
        {
            // Trimming the backslashes at the end of the text before Index and subtracting the
            // trimmed length gives their count. For "a\,b" at Index 2, the prefix "a\" trims to
            // "a", and 2 - 1 = 1 is odd, so the comma is escaped.
            return (Index - Text[..Index].TrimEnd('\\').Length) % 2 == 1;
        }

        public static string RemoveDnSpecialChars(string OriginalString)
        {
            // Undoes backslash escapes of the listed DN special characters, so "Smith\, John"
            // becomes "Smith, John". Backslash pairs with other characters are left as they are.
            return OriginalString.Replace(@"\\", @"\").Replace(@"\,", ",").Replace(@"\+", "+").Replace("\\\"", "\"").Replace(@"\<", "<").Replace(@"\>", ">").Replace(@"\;", ";").Replace(@"\=", "=").Replace(@"\#", "#");
        }

        public static string ReplaceDnSpecialChars(string DistinguishedName)
        {
            // The backslash is doubled first because the later replacements insert backslashes of
            // their own. Doubling it last would turn "a,b" into "a\\,b" instead of "a\,b".
            return DistinguishedName.Replace(@"\", @"\\").Replace(",", @"\,").Replace("+", @"\+").Replace("\"", "\\\"").Replace("<", @"\<").Replace(">", @"\>").Replace(";", @"\;").Replace("=", @"\=").Replace("#", @"\#");
        }

        /// <summary>
        /// On top of the standard DN escaping, this also escapes "/" with a backslash, so "a/b"
        /// becomes "a\/b".
        /// </summary>
        public static string ReplaceDnSpecialChars(string DistinguishedName, bool AdsiSafe)
        {
            return ReplaceDnSpecialChars(DistinguishedName).Replace("/", @"\/");
        }

        public static string ReplaceLdapFilterValueSpecialChars(string OriginalString)
        {
            // Each special character becomes a backslash followed by its two-digit hex code, so
            // "a*b" becomes "a\2Ab" and the asterisk can no longer act as a wildcard. The
            // backslash is encoded first so that the backslashes added afterward are not encoded
            // again.
            return OriginalString.Replace(@"\", @"\5C").Replace(",", @"\2C").Replace("+", @"\2B").Replace("\"", @"\22").Replace("<", @"\3C").Replace(">", @"\3E").Replace(";", @"\3B").Replace("=", @"\3D").Replace("/", @"\2F").Replace("*", @"\2A").Replace("(", @"\28").Replace(")", @"\29");
        }

        public static string GetDomainFromDistinguishedName(string DistinguishedName)
        {
            if (string.IsNullOrEmpty(DistinguishedName))
            {
                return string.Empty;
            }
            else
            {
                // The search is case-sensitive, so only an uppercase "DC=" starts the domain part.
                int IndexOfFirstDomainSeparator = DistinguishedName.IndexOf("DC=");
                if (IndexOfFirstDomainSeparator <= -1)
                {
                    return DistinguishedName; // Not a distinguished name, so it's already flattened
                }
                // Trace for "CN=Bob,OU=Staff,DC=corp,DC=example": the substring is
                // "DC=corp,DC=example". The inserted comma makes every component start with
                // ",DC=", replacing those gives ".corp.example", and trimming the dots leaves
                // "corp.example".
                return DistinguishedName.Substring(IndexOfFirstDomainSeparator).Insert(0, ",").Replace(",DC=", ".").Trim('.');
            }
        }

        public static string GetCnFromDistinguishedName(string DistinguishedName)
        {
            if (string.IsNullOrEmpty(DistinguishedName))
            {
                return string.Empty;
            }
            else
            {
                if (DistinguishedName.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                {
                    DistinguishedName = DistinguishedName.Remove(0, 7);
                }
                // A DN made only of DC components names a domain, so it is returned as a dotted
                // name, with "DC=corp,DC=example" giving "corp.example".
                if (DistinguishedName.StartsWith("DC=", StringComparison.OrdinalIgnoreCase) && !DistinguishedName.Contains(",CN=") && !DistinguishedName.Contains(",OU="))
                {
                    return DistinguishedName.Remove(0, 3).Replace(",DC=", ".");
                }
                // Dropping three characters removes a two-letter type and its "=", and the scan
                // then finds the first unescaped comma. For "CN=Smith\, John,OU=Staff" the working
                // text is "Smith\, John,OU=Staff"; the comma at index 6 is escaped, the one at
                // index 12 is taken, and the result unescapes to "Smith, John".
                var WorkingName = DistinguishedName.Remove(0, 3);
                var IndexOfFirstNonEscapedComma = 0;
                for (int i = 1, loopTo = WorkingName.Length - 1; i <= loopTo; i++)
                {
                    if (WorkingName[i] == ',' && !IsEscaped(WorkingName, i))
                    {
                        IndexOfFirstNonEscapedComma = i;
                        break;
                    }
                }
                return RemoveDnSpecialChars(WorkingName.Remove(IndexOfFirstNonEscapedComma));
            }
        }
        public static string GetCnFromDistinguishedNameAsDistinguishedName(string DistinguishedName)
        {
            if (string.IsNullOrEmpty(DistinguishedName))
            {
                return string.Empty;
            }
            else
            {
                var WorkingName = DistinguishedName.Replace("LDAP://", string.Empty);
                var IndexOfFirstNonEscapedComma = 0;
                for (int i = 1, loopTo = WorkingName.Length - 1; i <= loopTo; i++)
                {
                    if (WorkingName[i] == ',' && !IsEscaped(WorkingName, i))
                    {
                        IndexOfFirstNonEscapedComma = i;
                        break;
                    }
                }
                return WorkingName.Remove(IndexOfFirstNonEscapedComma);
            }
        }

        /// <summary>
        /// Walks a DN one RDN at a time: it returns the RDN that starts at StartIndex and sets
        /// OutLastIndex just past the RDN's comma, ready for the next call. For "CN=a,OU=b,DC=c", a
        /// call at 0 gives "CN=a" and OutLastIndex 5, and a call at 5 gives "OU=b" and 10. When no
        /// separating comma follows, OutLastIndex is left unchanged.
        /// </summary>
        public static string GetNodeAtIndexFromDn(int StartIndex, string DistinguishedName, ref int OutLastIndex)
        {
            if (string.IsNullOrEmpty(DistinguishedName))
            {
                return string.Empty;
            }

            int IndexOfFirstNonEscapedComma = DistinguishedName.IndexOf(',', StartIndex);
            if (IndexOfFirstNonEscapedComma == -1)
            {
                // No more nodes except the pathname
                return DistinguishedName;
            }
            // A comma after an odd number of backslashes is escaped and part of a value, so the
            // search moves on to the next comma.
            while (IsEscaped(DistinguishedName, IndexOfFirstNonEscapedComma))
            {
                IndexOfFirstNonEscapedComma = DistinguishedName.IndexOf(",", IndexOfFirstNonEscapedComma + 1);
                if (IndexOfFirstNonEscapedComma == -1)
                {
                    return DistinguishedName;
                }
            }
            OutLastIndex = IndexOfFirstNonEscapedComma + 1;
            return DistinguishedName.Substring(StartIndex, IndexOfFirstNonEscapedComma - StartIndex);
        }

        /// <summary>
        /// Drops the first RDN and its separating comma and keeps the escapes in the rest, so
        /// "CN=a,OU=b,DC=c" gives "OU=b,DC=c".
        /// </summary>
        public static string GetParentContainerFromPathAsDistinguishedName(string FullDistinguishedName)
        {
            if (string.IsNullOrWhiteSpace(FullDistinguishedName))
            {
                return string.Empty;
            }
            var IndexOfFirstNonEscapedComma = 0;
            for (int i = 1, loopTo = FullDistinguishedName.Length - 1; i <= loopTo; i++)
            {
                if (FullDistinguishedName[i] == ',' && !IsEscaped(FullDistinguishedName, i))
                {
                    IndexOfFirstNonEscapedComma = i;
                    break;
                }
            }
            return FullDistinguishedName.Substring(IndexOfFirstNonEscapedComma + 1);
        }

        /// <summary>
        /// Builds a slash-separated path from the parent containers, nearest first, followed by the
        /// dotted domain. Escapes are removed only at the end.
        /// </summary>
        public static string GetParentContainerFromPath(string FullDistinguishedName)
        {
            if (string.IsNullOrWhiteSpace(FullDistinguishedName))
            {
                return string.Empty;
            }

            var ContainerBuilder = new StringBuilder();
            var IndexOfFirstNonEscapedComma = 0;
            var IndexOfFirstCommaAfterNames = 0;
            for (int i = 1, loopTo = FullDistinguishedName.Length - 1; i <= loopTo; i++)
            {
                if (FullDistinguishedName[i] == ',' && !IsEscaped(FullDistinguishedName, i))
                {
                    IndexOfFirstNonEscapedComma = i;
                    break;
                }
            }
            // When the parent is the domain itself, the result is only the dotted domain: for
            // "CN=Bob,DC=corp,DC=example", removing the first ten characters and replacing ",DC="
            // gives "corp.example". The check also requires that no ",CN=" comes later.
            if (FullDistinguishedName.Substring(IndexOfFirstNonEscapedComma).StartsWith(",DC=") && FullDistinguishedName.IndexOf(",CN=", IndexOfFirstNonEscapedComma) <= -1)
            {
                ContainerBuilder.Append(FullDistinguishedName.Remove(0, IndexOfFirstNonEscapedComma + 4).Replace(",DC=", "."));
            }
            else
            {
                // Starting at the comma plus 4 skips the comma and a two-letter "XX=" type. Each
                // later unescaped comma either marks the start of the domain or is written as "/",
                // and in that case "i += 3" together with the loop increment skips the next "XX=".
                for (int i = IndexOfFirstNonEscapedComma + 4, loopTo = FullDistinguishedName.Length - 1; i <= loopTo; i++)
                {
                    if (FullDistinguishedName[i] == ',' && !IsEscaped(FullDistinguishedName, i))
                    {
                        // A DC component counts as the domain only when no ",CN=" follows it, and
                        // its letters are compared case-sensitively. IndexOfFirstCommaAfterNames
                        // then points at the first character of the first DC value.
                        if (string.Compare(Convert.ToString(FullDistinguishedName[i + 1]), "D", false) == 0 && string.Compare(Convert.ToString(FullDistinguishedName[i + 2]), "C", false) == 0 && string.Compare(Convert.ToString(FullDistinguishedName[i + 3]), "=", false) == 0 && FullDistinguishedName.IndexOf(",CN=", i) <= -1)
                        {
                            IndexOfFirstCommaAfterNames = i + 4;
                            break;
                        }
                        ContainerBuilder.Append("/");
                        i += 3;
                    }
                    else
                    {
                        ContainerBuilder.Append(FullDistinguishedName[i]);
                    }
                }
                // Trace for "CN=Bob,OU=Staff,OU=Corp,DC=corp,DC=example": the loop writes
                // "Staff/Corp", the domain starts at index 27, and this line appends
                // "/corp.example", giving "Staff/Corp/corp.example".
                ContainerBuilder.Append("/" + FullDistinguishedName.Remove(0, IndexOfFirstCommaAfterNames).Replace(",DC=", "."));
            }
            return RemoveDnSpecialChars(ContainerBuilder.ToString());
        }

        /// <summary>
        /// Builds a filter that matches every object of the given type. The Computer filter
        /// excludes both managed service account classes, which have their own cases, and any other
        /// type throws NotImplementedException.
        /// </summary>
        public static string GetLdapFilterFromObjectType(ADObjectType Type)
        {
            switch (Type)
            {
                case ADObjectType.User:
                    {
                        return "(samAccountType=805306368)";
                    }
                case ADObjectType.Computer:
                    {
                        return "(&(samAccountType=805306369)(!objectClass=msDS-GroupManagedServiceAccount)(!objectClass=msDS-ManagedServiceAccount))";
                    }
                case ADObjectType.Contact:
                    {
                        return "(objectClass=contact)";
                    }
                case ADObjectType.Group:
                    {
                        return "(objectClass=group)";
                    }
                case ADObjectType.ManagedServiceAccount:
                    {
                        return "(objectClass=msDS-ManagedServiceAccount)";
                    }
                case ADObjectType.GroupManagedServiceAccount:
                    {
                        return "(objectClass=msDS-GroupManagedServiceAccount)";
                    }
                default:
                    {
                        throw new NotImplementedException("Unsupported AD object type");
                    }
            }
        }
        public static string GetLdapFilterFromObjectType(string Name, ADObjectType Type)
        {
            // The name is escaped first so that it is matched as literal text between the "*"
            // wildcards, which makes each filter a contains search; for example, "a*b" is inserted
            // as "*a\2Ab*".
            var SafeName = ReplaceLdapFilterValueSpecialChars(Name);
            switch (Type)
            {
                case ADObjectType.User:
                    {
                        return $"(&(samAccountType=805306368)(|(sAMAccountName=*{SafeName}*)(cn=*{SafeName}*)(displayName=*{SafeName}*)))";
                    }

                case ADObjectType.Computer:
                    {
                        return $"(&(samAccountType=805306369)(cn=*{SafeName}*)(!objectClass=msDS-GroupManagedServiceAccount)(!objectClass=msDS-ManagedServiceAccount))";
                    }

                case ADObjectType.Contact:
                    {
                        return $"(&(objectClass=contact)(|(cn=*{SafeName}*)(displayName=*{SafeName}*)))";
                    }

                case ADObjectType.Group:
                    {
                        return $"(&(objectClass=group)(cn=*{SafeName}*))";
                    }
                case ADObjectType.ManagedServiceAccount:
                    {
                        return $"(&(objectClass=msDS-ManagedServiceAccount)(|(sAMAccountName=*{SafeName}*)(name=*{SafeName}*)))";
                    }
                case ADObjectType.GroupManagedServiceAccount:
                    {
                        return $"(&(objectClass=msDS-GroupManagedServiceAccount)(|(sAMAccountName=*{SafeName}*)(name=*{SafeName}*)))";
                    }

                default:
                    {
                        throw new NotImplementedException("Unsupported AD object type");
                    }
            }
        }

        /// <summary>
        /// Writes the year, the zero-padded month and day, and then a fixed midnight time with "Z",
        /// so the time of day and DateTime.Kind of OriginalDate are dropped.
        /// </summary>
        public static string GetLdapDateString(DateTime OriginalDate)
        {
            var Builder = new StringBuilder();
            Builder.Append(OriginalDate.Year.ToString());
            Builder.Append(OriginalDate.Month.ToString().PadLeft(2, '0'));
            Builder.Append(OriginalDate.Day.ToString().PadLeft(2, '0'));
            Builder.Append("000000.0Z");
            return Builder.ToString();
        }
    }
}
