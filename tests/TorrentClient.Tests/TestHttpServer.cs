using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TorrentClient.Tests
{
    /// <summary>Serves one fixed body to every request, on http://127.0.0.1:&lt;free port&gt;/.</summary>
    internal sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public TestHttpServer(string body)
        {
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            }
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = ServeAsync(Encoding.UTF8.GetBytes(body));
        }

        public string Url { get; }

        private async Task ServeAsync(byte[] body)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
