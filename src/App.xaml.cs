using ADPermissionsReporter.Database;
using ADPermissionsReporter.Dialogs;
using ADPermissionsReporter.Models.Database;
using ADPermissionsReporter.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace ADPermissionsReporter
{
    /// <summary>
    /// The program's start: builds the services and shows the main window. Started with --mock,
    /// reports are generated from the program's mock data instead of a domain.
    /// </summary>
    public partial class App : Application
    {
        public static IServiceProvider ServiceProvider { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool useMock = e.Args.Any(a => string.Equals(a, "--mock", StringComparison.OrdinalIgnoreCase));
            var services = new ServiceCollection().AddProgramServices(SQLiteDbContext.DefaultDatabasePath, useMock);
            services.AddSingleton<MainWindow>();
            services.AddSingleton<MainViewModel>();
            services.AddTransient<YesNoQuestionDialogViewModel>();
            ServiceProvider = services.BuildServiceProvider();
            GlobalLogger.Logger = ServiceProvider.GetRequiredService<ILogger<App>>();

            MainWindow = ServiceProvider.GetRequiredService<MainWindow>();
            MainWindow.Show();
        }
    }
}
