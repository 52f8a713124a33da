using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Quarira.Stubs.Servers;
using SELDEREX;
using UnityEngine;
using static Quarira.Host.SceneBuilder;

namespace Quarira.Host
{
    // Scene "Tiltify": the donation scent setup (Prime_Sybeno): ConnectionManager reaching the device over USB serial on its
    // own (the inspector's serial auto-connect), the scent catalog, and TiltifyCookieDonationManager, which finds its relay
    // config file in the data folder. The relay URL in that file is pointed at the local relay (stubs/Servers).
    public static partial class Scenes
    {
        private static void BuildTiltify()
        {
            string configPath = Path.Combine(Application.persistentDataPath, "quarira-relay-config.json");
            DonationRelayServer relay = HostSession.DonationRelay;
            if (relay != null)
            {
                JObject config = File.Exists(configPath)
                    ? JObject.Parse(File.ReadAllText(configPath))
                    : new JObject { ["relayToken"] = relay.Token, ["campaignIds"] = new JArray(DonationRelayServer.DefaultCampaignId) };
                config["relayWebSocketUrl"] = relay.Url;
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(configPath, config.ToString());
            }

            var manager = Ui<ConnectionManager>("ConnectionManager");
            manager.EnableSerial = true;
            manager.SerialAutoConnect = true;
            Ui<OdorCatalogDatabase>("OdorCatalogDatabase");
            // The inspector's config path: the data folder, searched before Documents/Quarira and the executable's folder.
            var donations = Ui<TiltifyCookieDonationManager>("Tiltify Cookie Donations");
            typeof(TiltifyCookieDonationManager).GetField("configFilePathOverride", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(donations, Application.persistentDataPath);
        }
    }
}
