using System.Runtime.InteropServices;

namespace ADPermissionsReporter.Models.Microsoft.DomainObjects
{
    /// <summary>
    /// COM interfaces of ADSI (activeds.dll) that directory values arrive as; Windows only.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// The COM object ADSI returns for 64-bit attributes such as pwdLastSet or accountExpires,
        /// split into two signed 32-bit halves.
        /// </summary>
        [ComImport]
        [Guid("9068270b-0939-11d1-8be1-00c04fd8d503")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IADsLargeInteger
        {
            [DispId(2)]
            int HighPart { get; set; }

            [DispId(3)]
            int LowPart { get; set; }
        }
    }
}
