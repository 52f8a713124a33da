// Stand-in for the app backend's feedback endpoint (POST /api/feedback on app-backend.example), which cannot be had here.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarira.Stubs.Servers
{
    // A local HTTP server on 127.0.0.1 (a free port) that accepts feedback reports as JSON and keeps each one it received.
    public sealed class FeedbackServer : LocalHttpServer
    {
        public const string BackendHost = "app-backend.example";
        public const string FeedbackPath = "/api/feedback";

        private readonly List<string> received = new List<string>();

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
            return new FeedbackServer();
        }

        protected override void Answer(HttpListenerContext context)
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

            ReplyJson(context, status, reply);
        }
    }
}
