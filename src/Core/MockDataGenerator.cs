using ADPermissionsReporter.Models;

namespace ADPermissionsReporter.Core
{
    public static class MockDataGenerator
    {
        public static ADObject CreateMockRootObject(Report report, string dn)
        {
            throw new NotImplementedException();
        }
    }
}
