// Stand-in for UnityEngine.Networking's UnityWebRequest: a real HTTP request over HttpClient; QUARIRA_HTTP_MAP re-points hosts to local servers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource cancellation;
        private UnityWebRequestAsyncOperation operation;
        private long expectedBytes = -1;
        private long receivedBytes;
        private volatile bool aborted;

        public UnityWebRequest()
            : this(null, "GET", null, null)
        {
        }

        public UnityWebRequest(string url)
            : this(url, "GET", null, null)
        {
        }

        public UnityWebRequest(string url, string method)
            : this(url, method, null, null)
        {
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public string method { get; set; }

        // Seconds; 0 waits for ever.
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public bool isDone => operation != null && operation.isDone;

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref receivedBytes);

        public float downloadProgress
        {
            get
            {
                if (isDone)
                {
                    return 1f;
                }

                long expected = Interlocked.Read(ref expectedBytes);
                return expected > 0 ? Math.Min(1f, (float)Interlocked.Read(ref receivedBytes) / expected) : 0f;
            }
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? string.Empty)) { contentType = contentType });
        }

        public static UnityWebRequest Put(string uri, string bodyData)
        {
            return Put(uri, Encoding.UTF8.GetBytes(bodyData ?? string.Empty));
        }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, "PUT", new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            return requestHeaders.TryGetValue(name, out string value) ? value : null;
        }

        public string GetResponseHeader(string name)
        {
            lock (responseHeaders)
            {
                return responseHeaders.TryGetValue(name, out string value) ? value : null;
            }
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            lock (responseHeaders)
            {
                return new Dictionary<string, string>(responseHeaders, StringComparer.OrdinalIgnoreCase);
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; a request cannot be sent twice.");
            }

            operation = new UnityWebRequestAsyncOperation(this);
            cancellation = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            SynchronizationContext loop = SynchronizationContext.Current;
            // Completion is posted to the synchronization context captured on the sending thread;
            // without one it runs on a thread-pool thread, whereas Unity always completes requests
            // on the main thread.
            Task.Run(() => RunAsync(cancellation.Token)).ContinueWith(_ =>
            {
                if (loop != null)
                {
                    loop.Post(state => operation.Complete(), null);
                }
                else
                {
                    operation.Complete();
                }
            });
            return operation;
        }

        public void Abort()
        {
            aborted = true;
            cancellation?.Cancel();
        }

        public void Dispose()
        {
            if (!isDone)
            {
                Abort();
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method ?? "GET"), MapUrl(url));
                if (uploadHandler?.data != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType))
                    {
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                    }
                }

                foreach (KeyValuePair<string, string> header in requestHeaders)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                using HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                responseCode = (long)response.StatusCode;
                lock (responseHeaders)
                {
                    foreach (var header in response.Headers)
                    {
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    }

                    foreach (var header in response.Content.Headers)
                    {
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    }
                }

                Interlocked.Exchange(ref expectedBytes, response.Content.Headers.ContentLength ?? -1);
                var body = new MemoryStream();
                using (Stream stream = await response.Content.ReadAsStreamAsync(token))
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        Interlocked.Add(ref receivedBytes, read);
                    }
                }

                downloadHandler?.Receive(body.ToArray());
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException || e is InvalidOperationException)
            {
                result = Result.ConnectionError;
                // Every failure caught here, a failed name lookup included, reports this message,
                // where Unity gives "Cannot resolve destination host" for a name it cannot look
                // up.
                error = "Cannot connect to destination host";
            }
        }

        // Applies QUARIRA_HTTP_MAP ("host=http://127.0.0.1:PORT;...") to the request's URL.
        internal static string MapUrl(string original)
        {
            string map = Environment.GetEnvironmentVariable("QUARIRA_HTTP_MAP");
            if (string.IsNullOrWhiteSpace(map) || !Uri.TryCreate(original, UriKind.Absolute, out Uri uri))
            {
                return original;
            }

            foreach (string entry in map.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = entry.IndexOf('=');
                if (equals > 0 && string.Equals(entry.Substring(0, equals).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    // The first entry whose name before '=' matches the URL's host, ignoring case,
                    // wins. Its target has any trailing slash cut and gets the original path and
                    // query appended, so the original scheme, port and fragment are dropped. Unity
                    // itself re-points no hosts.
                    return entry.Substring(equals + 1).Trim().TrimEnd('/') + uri.PathAndQuery;
                }
            }

            return original;
        }
    }
}
