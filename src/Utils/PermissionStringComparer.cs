using System;
using System.Collections.Generic;

namespace ADPermissionsReporter.Utils
{
    /// <summary>
    /// Sorts the known permission names in a fixed order, puts them before any other names, and
    /// sorts those others alphabetically, all ignoring case.
    /// </summary>
    public class PermissionStringComparer : IComparer<string>
    {
        static PermissionStringComparer()
        {
            SharedComparer = new PermissionStringComparer();
        }

        /// <summary>
        /// Gets or sets a sort order comparer shared across the application.
        /// </summary>
        public static PermissionStringComparer SharedComparer { get; set; }

        /// <summary>
        /// Access rights the user has on the object 
        /// Standard rights (https://learn.microsoft.com/en-us/windows/win32/secauthz/standard-access-rights)
        /// Directory service object access rights (https://learn.microsoft.com/en-us/windows/win32/adschema/c-directory-service-object-access-rights#rights-that-grant-read-access)
        /// </summary>
        public static int ComparePermissionString(string source, string other)
        {
            // Normalize case-insensitive but otherwise preserve the original string content.
            if (string.Equals(source, other, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // Use dictionary for the permission strings and get a weight
            var permissionLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "Full control", 1 },
                { "Write all properties", 2 },
                { "Read all properties", 3 },
                { "Delete", 4 },
                { "Delete subtree", 5 },
                { "Delete all child objects", 6 },
                { "Modify permissions", 7 },
                { "Modify owner", 8 },
                { "All validated writes", 9 },
                { "All extended rights", 10 },
                { "Read permissions", 11 },
                { "List contents", 12 },
                { "List", 13 },
                { "Create all child objects", 14 }
            };

            bool sourceKnown = permissionLookup.TryGetValue(source, out int sourceIndex);
            bool otherKnown = permissionLookup.TryGetValue(other, out int otherIndex);

            // If both permissions are known, then sort by index.
            if (sourceKnown && otherKnown)
            {
                return sourceIndex.CompareTo(otherIndex);
            }
            // Otherwise, compare the known permission by its index followed
            // by the unknown permission by the alphabetical sort order.
            if (sourceKnown)
            {
                return -1;
            }
            if (otherKnown)
            {
                return 1;
            }
            return string.Compare(source, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null sorts before any string, so nulls come first in an ascending sort.
        /// </summary>
        public int Compare(string x, string y)
        {
            if (x is null && y is null)
            {
                return 0;
            }

            if (x is null && y is not null)
            {
                return -1;
            }

            if (x is not null && y is null)
            {
                return 1;
            }

            return ComparePermissionString(x, y);
        }
    }
}
