/*
 * Registers the program's services with the dependency injection container and picks each one's
 * lifetime. The database context, dialogs, settings, licence, and the home, settings and history
 * view models are shared singletons. Generators, export engines, profile and report view models
 * and dialog view models are built new on every resolve.
 */
using ADPermissionsReporter.Core;
using ADPermissionsReporter.Database;
using ADPermissionsReporter.Dialogs;
using ADPermissionsReporter.Export;
using ADPermissionsReporter.Utils;
using ADPermissionsReporter.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace ADPermissionsReporter
{
    /// <summary>
    /// The program's services apart from its windows, which App adds: one database, settings and
    /// licence for the program, a new Generator for each report.
    /// </summary>
    public static class AppServices
    {
        /// <summary>
        /// NLog is suspended only while it is enabled, so calling this again does not suspend it a
        /// second time.
        /// </summary>
        public static IServiceCollection AddProgramServices(this IServiceCollection services, string databasePath, bool useMock)
        {
            // Logging starts off; the Debug setting turns it on.
            if (NLog.LogManager.IsLoggingEnabled())
                NLog.LogManager.SuspendLogging();
            services.AddLogging(builder =>
            {
                // Removes the default providers so NLog is the only sink, and lets Debug and
                // higher levels through to it.
                builder.ClearProviders();
                builder.SetMinimumLevel(LogLevel.Debug);
                builder.AddNLog();
            });
            // Both the context and its options are singletons, so one context on the SQLite file
            // at databasePath serves the whole program.
            services.AddDbContext<SQLiteDbContext>(options => options.UseSqlite("Data Source=" + databasePath),
                ServiceLifetime.Singleton, ServiceLifetime.Singleton);

            services.AddSingleton<IDialogFacade, DialogFacade>();
            services.AddSingleton<UserSettingsHelper>();
            services.AddSingleton<LicenseHelper>();
            services.AddTransient<SecurityProcessingService>();
            // Built by hand so the --mock choice can be set on UseMock; each resolve gets a new
            // Generator with its own new SecurityProcessingService.
            services.AddTransient(provider => new Generator(
                provider.GetRequiredService<ILogger<Generator>>(),
                provider.GetRequiredService<SecurityProcessingService>())
            {
                UseMock = useMock
            });
            services.AddTransient<ExportEngine>();

            // These three are singletons and keep their state for the program's life; the profile
            // and report view models below are made fresh on each resolve.
            services.AddSingleton<HomeViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<HistoryViewModel>();
            services.AddTransient<ProfileViewModel>();
            services.AddTransient<ReportViewModel>();

            services.AddTransient<UpdateDialogViewModel>();
            services.AddTransient<SelectContainerDialogViewModel>();
            services.AddTransient<RegisterLicenseDialogViewModel>();
            return services;
        }
    }
}
