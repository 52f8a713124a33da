// Stand-in for the app backend's feedback endpoint (POST /api/feedback on app-backend.example), which cannot be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarira.Stubs.Servers
{
    // A local HTTP server on 127.0.0.1 (a free port) that accepts feedback reports as JSON and keeps each one it received.
    public sealed class FeedbackServer : IDisposable
    {
        public const string BackendHost = "app-backend.example";
        public const string FeedbackPath = "/api/feedback";

        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> received = new List<string>();

        private FeedbackServer(int port)
        {
            Port = port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public int Port { get; }

        public string BaseUrl => "http://127.0.0.1:" + Port;

        // The QUARIRA_HTTP_MAP entry that points the backend host here.
        public string MapEntry => BackendHost + "=" + BaseUrl;

        public IReadOnlyList<string> Received
        {
            get
            {
                lock (received)
                {
                    return received.ToArray();
                }
            }
        }

        public static FeedbackServer Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new FeedbackServer(port);
        }

        public void Dispose()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }

            listener.Close();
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

                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status;
            string reply;
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != FeedbackPath)
            {
                status = 404;
                reply = "{\"error\":\"not found\"}";
            }
            else
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                try
                {
                    JObject.Parse(body);
                    int id;
                    lock (received)
                    {
                        received.Add(body);
                        id = received.Count;
                    }

                    status = 201;
                    reply = JsonConvert.SerializeObject(new { id });
                }
                catch (JsonException)
                {
                    status = 400;
                    reply = "{\"error\":\"body is not a JSON object\"}";
                }
            }

            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
