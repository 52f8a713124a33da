using System.Collections;
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using TMPro;
using UnityEngine;

// The Home screen's "Top Scents" card: fills the card's scent slots with the inserted cassette's most used scents
// (highest burst counts first, disabled scents left out). A slot is a ScentPreviewCardController in the card, or
// else a "Text Body Scent" label. Until the device has reported its channels the slots keep what they show.
[DisallowMultipleComponent]
public class TopScentsController : MonoBehaviour
{
    private const string ScentNameTextName = "Text Body Scent";

    private const float NameRequestSpacingSeconds = 0.04f;

    private string rankedOrder;
    private bool namesRequested;

    private void OnEnable()
    {
        DeviceStatus.OnInitComplete += HandleDeviceInitComplete;
    }

    // The channel names come one message at a time after the device's init: the slots follow as more are known.
    // With no name known (none cached for this cassette yet) the card asks the device once a connection, as the Scent Lab does.
    private void Update()
    {
        List<TubeData> ranked = RankChannelsByUse();
        int count = ranked.Count;
        if (Order(ranked) != rankedOrder)
        {
            RefreshTopScents();
        }

        ConnectionManager manager = ConnectionManager.instance;
        bool connected = manager != null && manager.isConnected;
        namesRequested &= connected;
        if (count == 0 && !namesRequested && connected && DeviceStatus.instance != null && DeviceStatus.instance.initDataLoaded)
        {
            namesRequested = true;
            StartCoroutine(RequestChannelNames());
        }
    }

    private IEnumerator RequestChannelNames()
    {
        for (int i = 0; i < DeviceStatus.NUM_TUBES && ConnectionManager.instance != null; i++)
        {
            ConnectionManager.instance.SendData(MessageTypes.GET_SCENT_NAME, i);
            yield return new WaitForSeconds(NameRequestSpacingSeconds);
        }
    }

    private void OnDisable()
    {
        DeviceStatus.OnInitComplete -= HandleDeviceInitComplete;
    }

    private void HandleDeviceInitComplete(bool success)
    {
        if (success)
        {
            RefreshTopScents();
        }
    }

    public void RefreshTopScents()
    {
        List<TubeData> ranked = RankChannelsByUse();
        rankedOrder = Order(ranked);
        if (ranked.Count == 0)
        {
            return;
        }

        ScentPreviewCardController[] cards = GetComponentsInChildren<ScentPreviewCardController>(true);
        OdorCatalogDatabase catalog = cards.Length > 0 ? FindObjectOfType<OdorCatalogDatabase>(true) : null;
        List<TMP_Text> labels = cards.Length > 0 ? null : CollectNameLabels(transform);
        int slotCount = cards.Length > 0 ? cards.Length : labels.Count;

        for (int i = 0; i < slotCount; i++)
        {
            bool filled = i < ranked.Count;
            string scentName = filled ? ranked[i].name.Trim() : string.Empty;
            if (cards.Length > 0)
            {
                ScentPreviewCardController card = cards[i];
                card.gameObject.SetActive(filled);
                if (!filled)
                {
                    continue;
                }

                List<TMP_Text> cardLabels = CollectNameLabels(card.transform);
                if (cardLabels.Count > 0)
                {
                    cardLabels[0].text = scentName;
                }

                OdorAsset odor = null;
                if (catalog != null)
                {
                    catalog.TryGetOdorAsset(scentName, out odor);
                }
                card.SetOdorAsset(odor);
            }
            else
            {
                labels[i].gameObject.SetActive(filled);
                labels[i].text = scentName;
            }
        }
    }

    private static List<TubeData> RankChannelsByUse()
    {
        List<TubeData> ranked = new List<TubeData>();
        DeviceStatus status = DeviceStatus.instance;
        if (status == null || status.channelData == null)
        {
            return ranked;
        }

        HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < status.channelData.Count; i++)
        {
            TubeData channel = status.channelData[i];
            if (string.IsNullOrWhiteSpace(channel.name) ||
                !ScentLabScentCardController.IsScentEnabled(channel.name) ||
                !seen.Add(channel.name.Trim()))
            {
                continue;
            }
            channel.tube = i;
            ranked.Add(channel);
        }

        ranked.Sort((a, b) => a.burstCount != b.burstCount ? b.burstCount.CompareTo(a.burstCount) : a.tube.CompareTo(b.tube));
        return ranked;
    }

    // The ranked names in order: burst counts that arrive after the names re-rank the slots.
    private static string Order(List<TubeData> ranked)
    {
        return string.Join("|", ranked.ConvertAll(channel => channel.name));
    }

    private static List<TMP_Text> CollectNameLabels(Transform root)
    {
        List<TMP_Text> labels = new List<TMP_Text>();
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.name.Contains(ScentNameTextName))
            {
                labels.Add(text);
            }
        }
        return labels;
    }
}
