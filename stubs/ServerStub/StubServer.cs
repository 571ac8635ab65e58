// Stand-in for the vendor's licence and update servers (which can't be had): refuses every registration, serves a version file.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ServerStub
{
    /// <summary>
    /// HTTP server on 127.0.0.1: /license.php always refuses, /get_version.php answers with the
    /// version file named at start (404 when none or missing).
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string RefusalMessage = "Licence registration is not available from this stand-in for the vendor's licence server.";

        private readonly HttpListener _listener = new();
        private readonly string? _versionFile;

        public string BaseUrl { get; }

        private StubServer(int port, string? versionFile)
        {
            _versionFile = versionFile;
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = ServeAsync();
        }

        public static StubServer Start(int port, string? versionFile) => new(port, versionFile);

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                var response = context.Response;
                byte[]? body = context.Request.Url?.AbsolutePath switch
                {
                    "/license.php" => JsonSerializer.SerializeToUtf8Bytes(new { Ok = false, Message = RefusalMessage }),
                    "/get_version.php" when File.Exists(_versionFile) => File.ReadAllBytes(_versionFile),
                    _ => null
                };
                if (body is null)
                {
                    response.StatusCode = 404;
                }
                else
                {
                    response.ContentType = "application/json; charset=utf-8";
                    await response.OutputStream.WriteAsync(body);
                }
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
