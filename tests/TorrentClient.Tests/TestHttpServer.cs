/*
 * Runs a small loopback HTTP server for tests. The constructor picks a free port, starts an
 * HttpListener on it and launches an accept loop that is never awaited. Each accepted request runs
 * the caller's handler on a thread-pool task, and Dispose closes the listener, which ends the
 * loop.
 */
using System.Net;
using System.Net.Sockets;

namespace TorrentClient.Tests
{
    /// <summary>
    /// Hands every request to one handler, each on its own task, on http://127.0.0.1:&lt;free port&gt;/;
    /// the response is closed after the handler returns or throws.
    /// </summary>
    internal sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public TestHttpServer(Action<HttpListenerContext> handle)
        {
            // Binding to port 0 lets the OS choose a free port, and the probe is released before
            // HttpListener takes that same port.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            }
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = ServeAsync(handle);
        }

        public string Url { get; }

        private async Task ServeAsync(Action<HttpListenerContext> handle)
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
                    // After Dispose closes the listener, the pending accept throws and the loop
                    // returns quietly instead of faulting.
                    return;
                }
                _ = Task.Run(() =>
                {
                    try { handle(context); }
                    catch (Exception) { }
                    finally { try { context.Response.Close(); } catch (Exception) { } }
                });
            }
        }

        public void Dispose() => _listener.Close();
    }
}
