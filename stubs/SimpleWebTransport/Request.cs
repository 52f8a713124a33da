// Stand-in for SimpleWebTransport's Request (JamesFrowen.SimpleWeb; the Unity package is not on any registry).
using System;
using System.Collections.Generic;

namespace JamesFrowen.SimpleWeb
{
    /// <summary>A client's HTTP upgrade request: the request line ("GET /path HTTP/1.1") and its headers.</summary>
    public class Request
    {
        public string RequestLine;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Request(string message)
        {
            string[] lines = message.Split("\r\n");
            RequestLine = lines[0];
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
        }
    }
}
