using ADPermissionsReporter.Database;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ADPermissionsReporter.Tests;

/// <summary>
/// The program's services as App joins them, on a new database file that the program's migration
/// has created, as MainViewModel does at start.
/// </summary>
public sealed class TestProgram : IDisposable
{
    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"adpr-test-{Guid.NewGuid():N}.db");
    public ServiceProvider Services { get; }

    public TestProgram(bool useMock = true)
    {
        Services = new ServiceCollection().AddProgramServices(DatabasePath, useMock).BuildServiceProvider();
        Db.Database.Migrate();
    }

    public SQLiteDbContext Db => Services.GetRequiredService<SQLiteDbContext>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// A second context on the same file, to read back what the program stored.
    /// </summary>
    public SQLiteDbContext NewContext() => SQLiteDbContext.Create(DatabasePath);

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(DatabasePath);
    }
}
