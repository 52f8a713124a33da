// Stand-in for Bitbucket's source API (api.bitbucket.org/2.0/repositories/OWNER/REPO/src/BRANCH/PATH?raw), from which
// FirmwareVersion reads the OTA version JSON (OTAupdate.json) of the older admin app.
using System;
using System.IO;
using System.Net;
using UnityEngine;

namespace Quarira.Stubs.Servers
{
    // Serves the files of a folder as repository sources: OWNER/REPO/PATH under the folder (any branch), to requests that
    // carry Basic credentials (401 without them), 404 for a file that is not there.
    public sealed class OtaVersionServer : LocalHttpServer
    {
        public const string ApiHost = "api.bitbucket.org";

        private OtaVersionServer(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }

        // The QUARIRA_HTTP_MAP entry that points the API host here.
        public string MapEntry => ApiHost + "=" + BaseUrl;

        // Null folder: "ota-updates" under Application.persistentDataPath, where the internal and release repositories
        // are given an OTAupdate.json naming the firmware release server's default version when they have none.
        public static OtaVersionServer Start(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Application.persistentDataPath, "ota-updates");
                foreach (string repository in new[] { "example-ota/InternalTesting", "example-ota/updates" })
                {
                    string file = Path.Combine(folder, repository, "OTAupdate.json");
                    if (!File.Exists(file))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllText(file, "{\"Version\":\"" + FirmwareReleaseServer.DefaultVersion + "\",\"URL\":\"\"}");
                    }
                }
            }

            return new OtaVersionServer(folder);
        }

        protected override void Answer(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            string authorization = context.Request.Headers["Authorization"] ?? string.Empty;
            if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                ReplyJson(context, 401, "{\"type\":\"error\",\"error\":{\"message\":\"Unauthorized\"}}");
                return;
            }

            // 2.0 / repositories / OWNER / REPO / src / BRANCH / PATH...
            string file = parts.Length >= 7 && parts[0] == "2.0" && parts[1] == "repositories" && parts[4] == "src"
                ? Path.Combine(Folder, parts[2], parts[3], string.Join(Path.DirectorySeparatorChar.ToString(), parts, 6, parts.Length - 6))
                : null;
            if (context.Request.HttpMethod != "GET" || file == null || file.Contains("..") || !File.Exists(file))
            {
                ReplyJson(context, 404, "{\"type\":\"error\",\"error\":{\"message\":\"Not found\"}}");
                return;
            }

            ReplyJson(context, 200, File.ReadAllText(file));
        }
    }
}
