// Stand-in plumbing for the local replacements of unreachable servers: an HttpListener on 127.0.0.1 (a free port) and its request loop.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Quarira.Stubs.Servers
{
    // Public only because the public servers derive from it; each server answers its requests in Answer.
    public abstract class LocalHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        protected LocalHttpServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public int Port { get; }

        public string BaseUrl => "http://127.0.0.1:" + Port;

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }

            listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        protected abstract void Answer(HttpListenerContext context);

        protected static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        protected static void ReplyJson(HttpListenerContext context, int status, string json)
        {
            Reply(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception e) when (e is HttpListenerException || e is System.IO.IOException || e is ObjectDisposedException)
                {
                    // The client went away mid-answer.
                }
            }
        }
    }
}
