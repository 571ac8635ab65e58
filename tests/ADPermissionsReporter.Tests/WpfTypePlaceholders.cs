using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace ADPermissionsReporter.Tests;

/// <summary>
/// The WPF runtime is absent where the tests run, so Permission's brush-typed property can't be
/// resolved when EF reflects over the entity. This gives that type name an empty placeholder, for
/// reflection only: no test calls into WPF.
/// </summary>
internal static class WpfTypePlaceholders
{
    [ModuleInitializer]
    internal static void Register()
    {
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name != "PresentationCore")
                return null;
            var assembly = new PersistedAssemblyBuilder(new AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
            var module = assembly.DefineDynamicModule(name.Name);
            module.DefineType("System.Windows.Media.SolidColorBrush", TypeAttributes.Public | TypeAttributes.Class).CreateType();
            using var image = new MemoryStream();
            assembly.Save(image);
            image.Position = 0;
            return context.LoadFromStream(image);
        };
    }
}
