/*
 * Two loopback test servers for HTTP clients. LocalServer wraps HttpListener and hands each
 * request, numbered from 1 in arrival order, to a handler given by the caller on a task of its
 * own. DroppingServer works on raw TCP so it can cut a response off part way through. Both bind to
 * a free port, expose that address as BaseUri and count what arrives, so a test can check how many
 * requests or connections a client made. Disposing stops the listener. Handlers must finish the
 * response themselves, and WriteAsync and Ok help build complete replies.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 at a free port, answering each request with the handler given;
    /// counts the requests it got.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        public LocalServer(Func<HttpListenerContext, int, Task> handle)
        {
            // Binding port 0 lets the operating system choose a free port, and the probe is
            // stopped at once so the HttpListener prefix can name that concrete port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            // HttpListener only accepts prefixes that end in a slash, and BaseUri's trailing '/'
            // supplies it.
            _listener.Prefixes.Add(BaseUri.ToString());
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Interlocked gives every request a distinct number starting at 1, even while
                    // earlier handlers are still running; because the count is taken before the
                    // handler starts, Requests includes requests still being handled.
                    var number = Interlocked.Increment(ref _requests);
                    // The handler runs on its own task, so a slow handler never holds up accepting
                    // the next request.
                    _ = Task.Run(() => handle(context, number));
                }
            });
        }

        public Uri BaseUri { get; }

        public int Requests => _requests;

        public void Dispose() => _listener.Close();

        public static async Task WriteAsync(HttpListenerContext context, string body)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            // The length is the UTF-8 byte count, not the string length, and setting it before
            // writing sends the body with a Content-Length header.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}

namespace Bradano.RenreRix.Tests
{
    /// <summary>
    /// A TCP server on 127.0.0.1 at a free port that answers connection n with respond(n), a whole
    /// HTTP response, or drops the connection part way through the response when that is null.
    /// </summary>
    internal sealed class DroppingServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private int _connections;

        public DroppingServer(Func<int, string> respond)
        {
            _listener.Start();
            // After Start, LocalEndpoint reports the port that was actually bound in place of 0.
            BaseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    // respond is called in the accept loop with connection numbers 1, 2, 3 and so
                    // on, before the request is read, so the reply depends only on the order of
                    // connections.
                    var reply = respond(Interlocked.Increment(ref _connections));
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            var reader = new System.IO.StreamReader(client.GetStream());
                            // Reads request header lines until the blank line that ends them, or
                            // until the end of the stream; any request body is left unread.
                            while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                            {
                            }

                            if (reply == null)
                            {
                                // Part of a response first, so that the client's own connection
                                // handling cannot quietly send the request again.
                                await client.GetStream().WriteAsync(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n"));
                                // Lingering with a zero timeout makes disposing the client reset
                                // the connection instead of closing it normally, so the client
                                // sees a broken response rather than a clean end.
                                client.LingerState = new LingerOption(true, 0);
                                return;
                            }

                            var bytes = System.Text.Encoding.ASCII.GetBytes(reply);
                            await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
                        }
                    });
                }
            });
        }

        public Uri BaseUri { get; }

        public int Connections => _connections;

        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Content-Length is the character count, which equals the bytes sent by the ASCII
        /// encoding; Connection: close stops the client from reusing the socket, so each request
        /// opens a new connection and gets a new respond call.
        /// </summary>
        public static string Ok(string body) => $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";
    }
}
