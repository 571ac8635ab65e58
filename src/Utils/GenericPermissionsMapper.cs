/*
 * Clears the four generic bits at the top of an access mask and keeps every other bit. For each
 * generic bit that was set, it adds the matching composite ActiveDirectoryRights value. For
 * example, 0x80000004 keeps 0x4 and gains GenericRead.
 */
using System.DirectoryServices;

namespace ADPermissionsReporter.Utils
{
    /// <summary>
    /// Expands the GENERIC_* bits of an access mask into the directory rights they stand for.
    /// </summary>
    public static class GenericPermissionsMapper
    {
        private const int GENERIC_ALL = 0x10000000;
        private const int GENERIC_EXECUTE = 0x20000000;
        private const int GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// 0x80000000 does not fit a positive int, hence the unchecked cast to the sign bit.
        /// </summary>
        private const int GENERIC_READ = unchecked((int)0x80000000);

        public static ActiveDirectoryRights MapGenericRights(ActiveDirectoryRights rights)
        {
            int mask = (int)rights;
            int mapped = mask & ~(GENERIC_ALL | GENERIC_EXECUTE | GENERIC_WRITE | GENERIC_READ);
            if ((mask & GENERIC_ALL) != 0)
                mapped |= (int)ActiveDirectoryRights.GenericAll;
            if ((mask & GENERIC_EXECUTE) != 0)
                mapped |= (int)ActiveDirectoryRights.GenericExecute;
            if ((mask & GENERIC_WRITE) != 0)
                mapped |= (int)ActiveDirectoryRights.GenericWrite;
            if ((mask & GENERIC_READ) != 0)
                mapped |= (int)ActiveDirectoryRights.GenericRead;
            return (ActiveDirectoryRights)mapped;
        }
    }
}
