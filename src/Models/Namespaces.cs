// Namespaces that files of the program import without using a type from them.
namespace ADPermissionsReporter.Models.Common { }
namespace ADPermissionsReporter.Models.Validation { }
