/*
 * Points the program's licence and update requests at a local ServerStub and checks that the
 * update request returns the version file's contents. The fixture is created once for its
 * collection, sets both server variables before the collection's tests run and clears them on
 * disposal.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using ServerStub;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace ADPermissionsReporter.Tests;

/// <summary>
/// One ServerStub on a free 127.0.0.1 port with a version file, the program's licence and update
/// servers pointed at it. The environment variables are process-wide, so the tests that use them
/// share this fixture in one collection.
/// </summary>
public sealed class StubServerFixture : IDisposable
{
    private readonly string _versionFile = Path.Combine(Path.GetTempPath(), $"adpr-version-{Guid.NewGuid():N}.json");
    private readonly StubServer _server;

    public StubServerFixture()
    {
        File.WriteAllText(_versionFile, """{"Version":"9.9.9.9","Changelog":["Faster reports","Fixed export"],"BuildDate":"20261201"}""");
        // Binding port 0 lets the system pick a free port, which is read and released for the stub
        // to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = StubServer.Start(port, _versionFile);
        // Each variable holds a full URL: the stub's base address plus the endpoint path.
        Environment.SetEnvironmentVariable(LicenseHelper.ServerUrlVariable, _server.BaseUrl + "/license.php");
        Environment.SetEnvironmentVariable(VersionUtils.UpdateServerUrlVariable, _server.BaseUrl + "/get_version.php");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(LicenseHelper.ServerUrlVariable, null);
        Environment.SetEnvironmentVariable(VersionUtils.UpdateServerUrlVariable, null);
        _server.Dispose();
        File.Delete(_versionFile);
    }
}

/// <summary>
/// xUnit gives every test class in this collection the same fixture instance.
/// </summary>
[CollectionDefinition(Name)]
public class StubServerCollection : ICollectionFixture<StubServerFixture>
{
    public const string Name = "ServerStub";
}

[Collection(StubServerCollection.Name)]
public class UpdateTests
{
    [Fact]
    public void UpdateCheckReadsTheServersVersionInfo()
    {
        // The response text must be the version file's JSON, deserialized into the same fields.
        var info = JsonSerializer.Deserialize<NewVersionInfo>(VersionUtils.SendRequest("1.0.0.0", "user", false));

        Assert.Equal("9.9.9.9", info.Version);
        Assert.Equal(["Faster reports", "Fixed export"], info.Changelog);
        Assert.Equal("20261201", info.BuildDate);
    }
}
