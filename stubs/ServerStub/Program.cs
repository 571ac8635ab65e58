// Stand-in for the vendor's licence and update servers (which can't be had): runs StubServer until Ctrl+C.
using ServerStub;

int port = 5080;
string? versionFile = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port")
        port = int.Parse(args[i + 1]);
    else if (args[i] == "--version-file")
        versionFile = Path.GetFullPath(args[i + 1]);
}

using var server = StubServer.Start(port, versionFile);
Console.WriteLine($"Licence server: {server.BaseUrl}/license.php (refuses every registration)");
Console.WriteLine($"Update server:  {server.BaseUrl}/get_version.php ({versionFile ?? "no version file: 404"})");
Console.WriteLine("Ctrl+C stops.");
await Task.Delay(Timeout.Infinite);
