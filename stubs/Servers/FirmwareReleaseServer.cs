// Stand-in for GitHub's release API (api.github.com/repos/OWNER/REPO/releases[/latest]) and its asset downloads, which IONUploadManager calls for firmware.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quarira.Stubs.Device;
using UnityEngine;

namespace Quarira.Stubs.Servers
{
    // Serves a folder of .bin files as releases, one per file, for any repository path: the version comes from the
    // file's MCUboot header, else from the file name (ION-3.5.1.bin); the latest is the highest version. The release
    // JSON carries the fields GitAPIData reads, and its download URLs name github.com as GitHub's do (mapped here too,
    // so a cached release still downloads after a restart on another port).
    public sealed class FirmwareReleaseServer : LocalHttpServer
    {
        public const string ApiHost = "api.github.com";
        public const string DownloadHost = "github.com";

        // How the server behaves, as a real one can: up, down (every request answers 503), or up with corrupt downloads
        // (the release lists the file's true size and SHA-256, the download serves it with bytes flipped).
        public enum State
        {
            Up,
            Down,
            Corrupt
        }

        // Newer than the simulated device's firmware (SimulatedIonDevice.FirmwareVersion, 3.4.0).
        public const string DefaultVersion = "3.5.0";

        private static readonly Regex NameVersion = new Regex(@"\d+(?:\.\d+){1,3}");

        private FirmwareReleaseServer(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }

        public State Mode { get; set; }

        // The QUARIRA_HTTP_MAP entries that point the API and download hosts here.
        public string MapEntry => ApiHost + "=" + BaseUrl + ";" + DownloadHost + "=" + BaseUrl;

        // Null folder: "firmware-releases" under Application.persistentDataPath, given one image of DefaultVersion when it holds none.
        public static FirmwareReleaseServer Start(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Application.persistentDataPath, "firmware-releases");
                Directory.CreateDirectory(folder);
                if (Directory.GetFiles(folder, "*.bin").Length == 0)
                {
                    File.WriteAllBytes(Path.Combine(folder, "ION-" + DefaultVersion + ".bin"), SimulatedFirmwareImage.Build(DefaultVersion));
                }
            }

            return new FirmwareReleaseServer(folder);
        }

        protected override void Answer(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.UnescapeDataString(parts[i]);
            }

            if (Mode == State.Down)
            {
                ReplyJson(context, 503, "{\"message\":\"Service Unavailable\"}");
                return;
            }

            if (context.Request.HttpMethod == "GET" && parts.Length >= 4 && parts[0] == "repos" && parts[3] == "releases")
            {
                string repository = parts[1] + "/" + parts[2];
                List<Release> releases = ReadReleases();
                if (parts.Length == 4)
                {
                    var list = new JArray();
                    releases.ForEach(release => list.Add(ToJson(release, repository)));
                    ReplyJson(context, 200, list.ToString(Formatting.Indented));
                    return;
                }

                if (parts.Length == 5 && parts[4] == "latest" && releases.Count > 0)
                {
                    string json = ToJson(releases[0], repository).ToString(Formatting.Indented);
                    string etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant() + "\"";
                    context.Response.AddHeader("ETag", etag);
                    context.Response.AddHeader("Last-Modified", releases[0].Modified.ToString("r", CultureInfo.InvariantCulture));
                    if (context.Request.Headers["If-None-Match"] == etag)
                    {
                        Reply(context, 304, "application/json; charset=utf-8", Array.Empty<byte>());
                        return;
                    }

                    ReplyJson(context, 200, json);
                    return;
                }
            }
            else if (context.Request.HttpMethod == "GET" && parts.Length == 6 && parts[2] == "releases" && parts[3] == "download")
            {
                Release release = ReadReleases().Find(r => r.Tag == parts[4] && r.FileName == parts[5]);
                if (release != null)
                {
                    byte[] bytes = release.Bytes;
                    if (Mode == State.Corrupt)
                    {
                        for (int i = bytes.Length / 2; i < bytes.Length; i += 97)
                        {
                            bytes[i] ^= 0xFF;
                        }
                    }

                    Reply(context, 200, "application/octet-stream", bytes);
                    return;
                }
            }

            ReplyJson(context, 404, "{\"message\":\"Not Found\"}");
        }

        // Every .bin in the folder that carries a version, highest version first.
        private List<Release> ReadReleases()
        {
            var releases = new List<Release>();
            if (!Directory.Exists(Folder))
            {
                return releases;
            }

            foreach (string path in Directory.GetFiles(Folder, "*.bin"))
            {
                byte[] bytes = File.ReadAllBytes(path);
                string name = Path.GetFileName(path);
                if (!SimulatedFirmwareImage.TryRead(bytes, out string version, out _))
                {
                    Match match = NameVersion.Match(name);
                    version = match.Success ? match.Value : null;
                }

                if (version != null)
                {
                    releases.Add(new Release
                    {
                        Version = Version.Parse(version),
                        Tag = "v" + version,
                        FileName = name,
                        Bytes = bytes,
                        Modified = File.GetLastWriteTimeUtc(path)
                    });
                }
            }

            releases.Sort((a, b) => b.Version.CompareTo(a.Version));
            return releases;
        }

        private JObject ToJson(Release release, string repository)
        {
            string releasePage = "https://" + DownloadHost + "/" + repository + "/releases";
            return new JObject
            {
                ["tag_name"] = release.Tag,
                ["name"] = "ION firmware " + release.Tag,
                ["body"] = "Firmware " + release.Tag + " (" + release.FileName + ").",
                ["published_at"] = release.Modified.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["html_url"] = releasePage + "/tag/" + release.Tag,
                ["draft"] = false,
                ["prerelease"] = false,
                ["assets"] = new JArray
                {
                    new JObject
                    {
                        ["name"] = release.FileName,
                        ["browser_download_url"] = releasePage + "/download/" + release.Tag + "/" + Uri.EscapeDataString(release.FileName),
                        ["size"] = release.Bytes.Length,
                        ["digest"] = "sha256:" + Convert.ToHexString(SHA256.HashData(release.Bytes)).ToLowerInvariant()
                    }
                }
            };
        }

        private sealed class Release
        {
            public Version Version;
            public string Tag;
            public string FileName;
            public byte[] Bytes;
            public DateTime Modified;
        }
    }
}
