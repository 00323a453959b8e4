/*
 * Runs an HttpListener on a free loopback port that answers every request with one fixed status
 * and body. Each request is recorded in Requests as "METHOD path body" for tests to inspect, and
 * tests point Settings.Default.Domain at Address.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LorraRex.Tests
{
    // A server on this machine that answers the program's requests, in place of the real one
    sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Address { get; }
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public TestServer(int status, string body)
        {
            // Binding a TcpListener to port 0 lets the operating system pick a free port, which is
            // released before HttpListener takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Dispose closes the listener, which makes GetContextAsync throw and ends the
                    // loop.
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    string sent = new StreamReader(context.Request.InputStream).ReadToEnd();
                    Requests.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + sent);
                    byte[] answer = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
