using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The map (Hub): shows only the shops open today, opens one shop's panel with as many machine
/// buttons as today's settings hold, and starts the chosen machine. The first visit of day 1 plays
/// its novel and comes back here.
/// </summary>
public class HubMapController : MonoBehaviour
{
    [System.Serializable]
    public class ShopEntry
    {
        public ShopId shopId;
        public Button shopButton;
        public GameObject panel;

        [Tooltip("台ボタン（今日の設定の数だけ表示）")]
        public Button[] machineButtons;
    }

    [Header("Scenes")]
    [Tooltip("このシーンの名前（初回ノベルの戻り先）")]
    public string mapSceneName = "Hub";
    [Tooltip("台ボタンで（ローディング経由で）開くスロットのシーン名")]
    public string slotSceneName = "SlotScene";

    [Header("Shops")]
    public ShopEntry[] shops;

    void Start()
    {
        var gs = GameSession.Instance;
        if (gs == null) return;

        foreach (var s in shops)
        {
            if (s.shopButton != null) s.shopButton.gameObject.SetActive(gs.IsShopOpenToday(s.shopId));
            if (s.panel != null) s.panel.SetActive(false);
        }

        gs.TryPlayDay1FirstMapNovel(mapSceneName);
    }

    // ★店ボタンのOnClick（shopsの番号）
    public void OpenShop(int index)
    {
        var gs = GameSession.Instance;
        if (gs == null) return;

        var entry = shops[index];
        if (!gs.CanEnterShopToday(entry.shopId)) return;
        gs.SelectShop(entry.shopId);

        int machines = gs.GetTodaySettingsForShop(entry.shopId).Length;
        for (int i = 0; i < entry.machineButtons.Length; i++)
            entry.machineButtons[i].gameObject.SetActive(i < machines);

        foreach (var s in shops)
            if (s.panel != null) s.panel.SetActive(s == entry);
    }

    // ★台ボタンのOnClick（選んだ店の台番号）
    public void StartMachine(int buttonIndex)
    {
        var gs = GameSession.Instance;
        if (gs == null) return;

        gs.StartSlotFromShopButton(buttonIndex, slotSceneName);
    }
}
