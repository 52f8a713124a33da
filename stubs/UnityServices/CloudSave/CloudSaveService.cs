// Stand-in for Unity Gaming Services' Cloud Save (Unity.Services.CloudSave): player data and custom items kept as JSON files under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Services.Authentication;
using Unity.Services.CloudSave.Models;
using Unity.Services.Core;

namespace Unity.Services.CloudSave
{
    public sealed class CloudSaveService
    {
        private CloudSaveService()
        {
        }

        public static CloudSaveService Instance { get; } = new CloudSaveService();

        public CloudSaveData Data { get; } = new CloudSaveData();

        internal static string Folder => Path.Combine(AuthenticationService.Folder, "cloudsave");

        internal static Dictionary<string, JToken> Read(string path)
        {
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(path)) ?? new Dictionary<string, JToken>()
                : new Dictionary<string, JToken>();
        }

        internal static Dictionary<string, Item> ToItems(Dictionary<string, JToken> values, ICollection<string> keys)
        {
            var items = new Dictionary<string, Item>();
            foreach (KeyValuePair<string, JToken> pair in values)
            {
                if (keys == null || keys.Contains(pair.Key))
                {
                    items[pair.Key] = new Item(pair.Key, pair.Value);
                }
            }

            return items;
        }
    }

    public sealed class CloudSaveData
    {
        public PlayerDataService Player { get; } = new PlayerDataService();

        public CustomDataService Custom { get; } = new CustomDataService();
    }

    // The signed-in player's own data.
    public sealed class PlayerDataService
    {
        public async Task SaveAsync(IDictionary<string, object> data)
        {
            string path = PlayerPath();
            await Task.Yield();
            Dictionary<string, JToken> stored = CloudSaveService.Read(path);
            // Keys are not checked here, so any string key is stored, while Cloud Save rejects
            // keys outside its allowed characters and length.
            foreach (KeyValuePair<string, object> pair in data)
            {
                stored[pair.Key] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
            }

            Directory.CreateDirectory(CloudSaveService.Folder);
            File.WriteAllText(path, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }

        public async Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys = null)
        {
            string path = PlayerPath();
            await Task.Yield();
            return CloudSaveService.ToItems(CloudSaveService.Read(path), keys);
        }

        private static string PlayerPath()
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                throw new RequestFailedException(AuthenticationErrorCodes.ClientInvalidUserState, "Cloud Save: no player is signed in.");
            }

            return Path.Combine(CloudSaveService.Folder, "player-" + AuthenticationService.Instance.PlayerId + ".json");
        }
    }

    // Game-wide items under a custom id, read only; their file is cloudsave/custom-ID.json.
    public sealed class CustomDataService
    {
        public async Task<Dictionary<string, Item>> LoadAllAsync(string customId)
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                throw new RequestFailedException(AuthenticationErrorCodes.ClientInvalidUserState, "Cloud Save: no player is signed in.");
            }

            await Task.Yield();
            return CloudSaveService.ToItems(CloudSaveService.Read(Path.Combine(CloudSaveService.Folder, "custom-" + customId + ".json")), null);
        }
    }
}
