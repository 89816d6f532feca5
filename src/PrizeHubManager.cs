/*
 * Runs the prize exchange screen. Item buttons only select an item, and a separate exchange button
 * performs the purchase against the shared GameSession singleton. Selecting stores the id in
 * _selected, shows a templated message built from the Inspector message sets, and re-evaluates
 * whether the exchange button may be pressed and glow. Confirming rechecks the rules in CanBuy,
 * spends medals, applies the item's effect on GameSession, then refreshes labels, glow and the
 * medal count. Start must run first, because it caches the buttons' original sprites and builds
 * the message lookup that later calls read.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class PrizeHubManager : MonoBehaviour
{
    [Header("UI (TMP) - PrizeShop Only")]
    [Tooltip("交換所のメッセージ表示だけ（HUDのtime等は入れない）")]
    public TMP_Text messageText;

    [Header("HUD")]
    [Tooltip("常時表示するメダル数表示")]
    public TMP_Text medalText;

    [Header("Buttons (Item)")]
    public Button btnSpecialPrize;
    public Button btnTimeItem;
    public Button btnGuideBook;
    public Button btnUnlockA;
    public Button btnUnlockB;
    public Button btnUnlockC;
    public Button btnUnlockA2;
    public Button btnUnlockB2;
    public Button btnUnlockC2;

    public Button btnAutoPlay;

    [Header("Back To Hub")]
    public string hubSceneName = "Hub";


    [Header("Exchange Confirm Button")]
    [Tooltip("これを押した時に実際の交換を行う")]
    public Button btnExchange;

    [Tooltip("交換ボタンを光らせる用（btnExchange の Image を入れる）")]
    public Image exchangeButtonImage;

    [Tooltip("交換ボタンの通常色")]
    public Color exchangeNormalColor = Color.white;

    [Tooltip("交換ボタンの光る色")]
    public Color exchangeGlowColor = new Color(1f, 0.8f, 0.95f, 1f);

    [Header("Button Visual (optional)")]
    public Sprite disabledSprite;

    /// <summary>
    /// The number in each name is not read anywhere; prices come only from GetCost, so
    /// SpecialPrize_2000 is charged 2500.
    /// </summary>
    public enum ShopItemId
    {
        SpecialPrize_2000,
        TimeItem_500,
        GuideBook_100,
        UnlockA_1500,
        UnlockB_1500,
        UnlockC_1500,
        UnlockA2_3000,
        UnlockB2_3000,
        UnlockC2_3000,
        AutoPlay_1950
    }

    [Header("Messages (Inspector)")]
    [Tooltip("何も選んでない時も常に出す文言")]
    [TextArea(2, 6)]
    public string idleMessage = "交換したいアイテムを選んでね";

    [Tooltip("交換ボタン押したのに未選択だった時")]
    [TextArea(1, 4)]
    public string noSelectionMessage = "交換するアイテムを選んでね";

    [Tooltip("GameSessionが無い時")]
    [TextArea(1, 4)]
    public string noGameSessionMessage = "GameSessionが見つからない";

    [Tooltip("交換成功（アイテム個別が空の時に使う）")]
    [TextArea(1, 4)]
    public string exchangeSuccessMessage = "交換した！";

    /// <summary>
    /// Inspector-editable texts for one item. ApplyTemplate fills the placeholders {name}, {cost}
    /// and {reason}, and any empty field falls back to a built-in text or the global message.
    /// </summary>
    [System.Serializable]
    public class ItemMessageSet
    {
        public ShopItemId id;

        [Header("表示名（ボタンやテンプレで使う用）")]
        public string displayName;

        [Header("選択時に表示する本文（買える時）")]
        [Tooltip("例: {name}\\n必要: {cost}枚\\n「交換」ボタンで確定")]
        [TextArea(2, 6)]
        public string onSelectCanBuy;

        [Header("選択時に表示する本文（買えない時）")]
        [Tooltip("例: {name}\\n必要: {cost}枚\\n不可: {reason}")]
        [TextArea(2, 6)]
        public string onSelectCannotBuy;

        [Header("交換成功時の本文（任意）")]
        [Tooltip("空なら global の exchangeSuccessMessage を使う")]
        [TextArea(1, 4)]
        public string onExchangeSuccess;

        [Header("交換失敗時の本文（任意）")]
        [Tooltip("空なら reason をそのまま出す")]
        [TextArea(1, 4)]
        public string onExchangeFail;
    }

    /// <summary>
    /// Read through _msgMap, so when two entries share an id only the first one in the list is ever
    /// used.
    /// </summary>
    [Tooltip("各アイテムの文言セット（ここを編集すればクリック時表示を自由に変更できる）")]
    public List<ItemMessageSet> itemMessages = new List<ItemMessageSet>();

    /// <summary>
    /// Built once in Start from itemMessages; until then it is null, which GetMsgSet treats as
    /// having no message set for any item.
    /// </summary>
    Dictionary<ShopItemId, ItemMessageSet> _msgMap;

    Sprite _exchangeDefaultSprite;

    /// <summary>
    /// Original sprite of each item button, captured in Start before anything swaps it, so
    /// ApplyDisabledVisual can put it back.
    /// </summary>
    Sprite _btnDefaultSpriteSpecial;
    Sprite _btnDefaultSpriteTime;
    Sprite _btnDefaultSpriteGuide;
    Sprite _btnDefaultSpriteA;
    Sprite _btnDefaultSpriteB;
    Sprite _btnDefaultSpriteC;
    Sprite _btnDefaultSpriteA2;
    Sprite _btnDefaultSpriteB2;
    Sprite _btnDefaultSpriteC2;
    Sprite _btnDefaultSpriteAutoPlay;

    /// <summary>
    /// The currently selected item, or null when none is picked; null keeps the exchange button
    /// non-interactable and lets RefreshUI show the idle text.
    /// </summary>
    ShopItemId? _selected;

    public void BackToHub()
    {
        // Reset first, so the game is unpaused even when one of the scene checks below stops the
        // load.
        Time.timeScale = 1f;

        if (string.IsNullOrEmpty(hubSceneName))
        {
            SetMessage("hubSceneName が空です");
            return;
        }

        // False when the scene is not in Build Settings; the name is then shown in the message
        // instead of calling LoadScene with it.
        if (!Application.CanStreamedLevelBeLoaded(hubSceneName))
        {
            SetMessage("シーンが見つからない/BuildSettings未登録: " + hubSceneName);
            return;
        }

        SceneManager.LoadScene(hubSceneName);
    }

    // ボタンのOnClickにこれを接続（選択）
    public void Select_SpecialPrize() { SelectItem(ShopItemId.SpecialPrize_2000); }
    public void Select_TimeItem() { SelectItem(ShopItemId.TimeItem_500); }
    public void Select_GuideBook() { SelectItem(ShopItemId.GuideBook_100); }
    public void Select_UnlockA() { SelectItem(ShopItemId.UnlockA_1500); }
    public void Select_UnlockB() { SelectItem(ShopItemId.UnlockB_1500); }
    public void Select_UnlockC() { SelectItem(ShopItemId.UnlockC_1500); }
    public void Select_UnlockA2() { SelectItem(ShopItemId.UnlockA2_3000); }
    public void Select_UnlockB2() { SelectItem(ShopItemId.UnlockB2_3000); }
    public void Select_UnlockC2() { SelectItem(ShopItemId.UnlockC2_3000); }
    public void Select_AutoPlay() { SelectItem(ShopItemId.AutoPlay_1950); }

    // 交換ボタンのOnClickにこれを接続（確定）
    public void ConfirmExchange()
    {
        // Leaves the no-selection text visible; RefreshUI is not called here, so its idle message
        // does not overwrite it.
        if (_selected == null)
        {
            SetMessage(noSelectionMessage);
            UpdateExchangeButtonUI();
            return;
        }

        // TryBuy runs every rule again, so session state that changed after the item was selected
        // is still honoured.
        TryBuy(_selected.Value);
    }

    void Start()
    {
        // Sprites are cached before any visual update could replace them, and the message map is
        // built before any message is composed.
        CacheDefaultSprites();
        BuildMessageMap();

        _selected = null;

        ShowIdleMessage();

        RefreshUI();
        UpdateExchangeButtonUI();

        // Update also calls this every frame, so medal changes made outside this screen appear
        // without a purchase here.
        UpdateMedalText();
    }

    void Update()
    {
        UpdateMedalText();
    }


    void UpdateMedalText()
    {
        var gs = GameSession.Instance;
        if (gs == null)
        {
            // Clears the count rather than leaving a stale number while no session exists.
            if (medalText) medalText.text = "";
            return;
        }

        if (medalText)
            medalText.text = $"{gs.medals}";
    }

    void BuildMessageMap()
    {
        _msgMap = new Dictionary<ShopItemId, ItemMessageSet>();

        foreach (var m in itemMessages)
        {
            // ContainsKey keeps the first entry for an id; later duplicates are skipped instead of
            // making Add throw.
            if (!_msgMap.ContainsKey(m.id))
                _msgMap.Add(m.id, m);
        }
    }

    void CacheDefaultSprites()
    {
        _btnDefaultSpriteSpecial = GetButtonSprite(btnSpecialPrize);
        _btnDefaultSpriteTime = GetButtonSprite(btnTimeItem);
        _btnDefaultSpriteGuide = GetButtonSprite(btnGuideBook);
        _btnDefaultSpriteA = GetButtonSprite(btnUnlockA);
        _btnDefaultSpriteB = GetButtonSprite(btnUnlockB);
        _btnDefaultSpriteC = GetButtonSprite(btnUnlockC);
        _btnDefaultSpriteA2 = GetButtonSprite(btnUnlockA2);
        _btnDefaultSpriteB2 = GetButtonSprite(btnUnlockB2);
        _btnDefaultSpriteC2 = GetButtonSprite(btnUnlockC2);
        _btnDefaultSpriteAutoPlay = GetButtonSprite(btnAutoPlay);

        _exchangeDefaultSprite = GetButtonSprite(btnExchange);

        // Falls back to the exchange button's own Image when none is assigned in the Inspector.
        if (exchangeButtonImage == null && btnExchange != null)
            exchangeButtonImage = btnExchange.GetComponent<Image>();

        // The image's starting colour overrides the Inspector value, so turning the glow off
        // restores the colour the button started with.
        if (exchangeButtonImage != null)
            exchangeNormalColor = exchangeButtonImage.color;
    }

    Sprite GetButtonSprite(Button btn)
    {
        // Null when the button or its Image is missing; ApplyDisabledVisual returns early for such
        // buttons.
        if (!btn) return null;
        var img = btn.GetComponent<Image>();
        if (!img) return null;
        return img.sprite;
    }

    void SelectItem(ShopItemId id)
    {
        // The message and exchange button are updated for the new selection first, and RefreshUI
        // then skips the idle text because _selected is already set.
        _selected = id;
        ShowSelectedInfo(id);
        UpdateExchangeButtonUI();
        RefreshUI();
    }

    void ShowIdleMessage()
    {
        SetMessage(idleMessage);
    }

    void ShowSelectedInfo(ShopItemId id)
    {
        // Without a session only that text is shown, and no cost or template is looked up.
        if (GameSession.Instance == null)
        {
            SetMessage(noGameSessionMessage);
            return;
        }

        int cost = GetCost(id);
        var msg = GetMsgSet(id);
        string name = GetItemDisplayName(id);
        
        string reason;
        // A failing check picks the cannot-buy template with the reason filled in. For example,
        // the guide book at guideLevel 5 with no custom template gives "攻略本\n必要: 100枚\n不可:
        // 攻略本は全部購入済み".
        if (!CanBuy(id, out reason))
        {
            string template = (msg != null && !string.IsNullOrEmpty(msg.onSelectCannotBuy))
                ? msg.onSelectCannotBuy
                : "{name}\n必要: {cost}枚\n不可: {reason}";
            SetMessage(ApplyTemplate(template, name, cost, reason));
        }
        else
        {
            string template = (msg != null && !string.IsNullOrEmpty(msg.onSelectCanBuy))
                ? msg.onSelectCanBuy
                : "{name}\n必要: {cost}枚\n「交換」ボタンで確定";
            // Passing "" removes any {reason} placeholder a can-buy template contains.
            SetMessage(ApplyTemplate(template, name, cost, ""));
        }
    }

    ItemMessageSet GetMsgSet(ShopItemId id)
    {
        ItemMessageSet m;
        if (_msgMap != null && _msgMap.TryGetValue(id, out m))
            return m;
        return null;
    }

    /// <summary>
    /// Plain string replacement of every occurrence of each placeholder; other braces are left as
    /// typed, and a null reason becomes empty.
    /// </summary>
    string ApplyTemplate(string template, string name, int cost, string reason)
    {
        if (string.IsNullOrEmpty(template)) return "";
        return template
            .Replace("{name}", name)
            .Replace("{cost}", cost.ToString())
            .Replace("{reason}", reason ?? "");
    }

    /// <summary>
    /// An Inspector displayName wins; otherwise the built-in name is used, and an id with no case
    /// falls back to its enum name.
    /// </summary>
    string GetItemDisplayName(ShopItemId id)
    {
        var m = GetMsgSet(id);
        if (m != null && !string.IsNullOrEmpty(m.displayName))
            return m.displayName;

        switch (id)
        {
            case ShopItemId.SpecialPrize_2000: return "特殊景品";
            case ShopItemId.TimeItem_500: return "時間アイテム";
            case ShopItemId.GuideBook_100: return "攻略本";
            case ShopItemId.UnlockA_1500: return "シーン解禁 A";
            case ShopItemId.UnlockB_1500: return "シーン解禁 B";
            case ShopItemId.UnlockC_1500: return "シーン解禁 C";
            case ShopItemId.UnlockA2_3000: return "シーン解禁 A2";
            case ShopItemId.UnlockB2_3000: return "シーン解禁 B2";
            case ShopItemId.UnlockC2_3000: return "シーン解禁 C2";
            case ShopItemId.AutoPlay_1950: return "オートプレイ解禁";
        }
        return id.ToString();
    }

    void TryBuy(ShopItemId id)
    {
        var gs = GameSession.Instance;
        if (gs == null)
        {
            SetMessage(noGameSessionMessage);
            return;
        }

        var msg = GetMsgSet(id);

        // 買える条件チェック（理由も取る）
        string reason;
        // The rules are checked again at confirm time. The failure text uses the item's
        // onExchangeFail template when one is set, otherwise the bare reason.
        if (!CanBuy(id, out reason))
        {
            // 失敗時メッセージ（テンプレ対応）
            if (msg != null && !string.IsNullOrEmpty(msg.onExchangeFail))
            {
                int cost = GetCost(id);
                string name = GetItemDisplayName(id);
                SetMessage(ApplyTemplate(msg.onExchangeFail, name, cost, reason));
            }
            else
            {
                SetMessage(reason);
            }

            // The UI is refreshed even on failure, so labels and the exchange button match the
            // current session state.
            RefreshUI();
            UpdateExchangeButtonUI();
            UpdateMedalText();
            return;
        }

        // 支払い（足りない時はTrySpendMedalsがfalseを返す想定）
        int costNow = GetCost(id);
        // CanBuy never looks at the medal count, so this call is the only place a shortfall is
        // caught; nothing is applied when it returns false.
        if (!gs.TrySpendMedals(costNow))
        {
            SetMessage("メダルが足りない");
            RefreshUI();
            UpdateExchangeButtonUI();
            UpdateMedalText();
            return;
        }

        // 購入適用
        ApplyPurchase(id);
        // The sound plays only after payment and the item's effect have both gone through.
        gs.PlayPurchaseSE();

        // 成功メッセージ（テンプレ対応 → 空なら global）
        if (msg != null && !string.IsNullOrEmpty(msg.onExchangeSuccess))
        {
            string name = GetItemDisplayName(id);
            // The success template gets the cost actually spent and an empty reason.
            SetMessage(ApplyTemplate(msg.onExchangeSuccess, name, costNow, ""));
        }
        else
        {
            SetMessage(exchangeSuccessMessage);
        }

        // _selected is kept after a purchase, so the exchange button is re-evaluated for the same
        // item; for example, it turns off after an unlock because that unlock now counts as
        // already done.
        RefreshUI();
        UpdateExchangeButtonUI();
        UpdateMedalText();
    }

    // 買える条件をまとめて判定（理由を返す版）
    bool CanBuy(ShopItemId id, out string reason)
    {
        // The checks run in this order and the first failure decides the reason. Only
        // item-specific limits are checked here, not the medal balance.
        reason = "";
        var gs = GameSession.Instance;
        if (gs == null)
        {
            reason = noGameSessionMessage;
            return false;
        }

        // Example: on day 15 any of the A2, B2 or C2 unlocks is refused with the day-16 reason,
        // while A, B and C have no day gate.
        if (IsUnlock2(id) && gs.day < 16)
        {
            reason = "16日目から解禁";
            return false;
        }

        if (IsSceneUnlock(id) && IsAlreadyUnlocked(id, gs))
        {
            reason = "すでに解禁済み";
            return false;
        }

        if (id == ShopItemId.GuideBook_100 && gs.guideLevel >= 5)
        {
            reason = "攻略本は全部購入済み";
            return false;
        }

        // Set by ApplyPurchase; this class never clears it.
        if (id == ShopItemId.TimeItem_500 && gs.timeItemBoughtToday)
        {
            reason = "時間アイテムは1日1回まで";
            return false;
        }

        if (id == ShopItemId.SpecialPrize_2000 && gs.specialPrizes >= 10)
        {
            reason = "特殊景品は10個まで";
            return false;
        }

        if (id == ShopItemId.AutoPlay_1950 && gs.autoPlayUnlocked)
        {
            reason = "オートプレイは解禁済み";
            return false;
        }

        return true;
    }

    int GetCost(ShopItemId id)
    {
        // Each item's price is defined only here and is used both in the message text and for
        // payment.
        switch (id)
        {
            case ShopItemId.SpecialPrize_2000: return 2500;
            case ShopItemId.TimeItem_500: return 500;
            case ShopItemId.GuideBook_100: return 100;
            case ShopItemId.UnlockA_1500: return 1500;
            case ShopItemId.UnlockB_1500: return 1500;
            case ShopItemId.UnlockC_1500: return 1500;
            case ShopItemId.UnlockA2_3000: return 3000;
            case ShopItemId.UnlockB2_3000: return 3000;
            case ShopItemId.UnlockC2_3000: return 3000;
            case ShopItemId.AutoPlay_1950: return 1950;
        }
        // Reached only by an id that has no case above.
        return 999999;
    }

    void ApplyPurchase(ShopItemId id)
    {
        // No null check, because TryBuy calls this only after confirming that a session exists.
        var gs = GameSession.Instance;

        switch (id)
        {
            case ShopItemId.SpecialPrize_2000:
                gs.AddSpecialPrize(1);
                break;

            case ShopItemId.TimeItem_500:
                gs.UseItem_TimeHalf();
                gs.timeItemBoughtToday = true;
                break;

            case ShopItemId.GuideBook_100:
                // Clamped to 0..5 although CanBuy already refuses at 5; for example, level 4
                // becomes 5, after which the button reads as complete.
                gs.guideLevel = Mathf.Clamp(gs.guideLevel + 1, 0, 5);
                gs.ApplyGuideUnlocks();

                // 攻略本を購入したら小説（1ページずつ）を開く
                if (gs.guideLevel >= 1)
                {
                    // Passes the new level and the name of the current scene to GameSession.
                    gs.PlayGuideBookPurchaseNovel(gs.guideLevel, SceneManager.GetActiveScene().name);
                }
                break;

            case ShopItemId.UnlockA_1500: gs.unlockA = true; break;
            case ShopItemId.UnlockB_1500: gs.unlockB = true; break;
            case ShopItemId.UnlockC_1500: gs.unlockC = true; break;

            case ShopItemId.UnlockA2_3000: gs.unlockA2 = true; break;
            case ShopItemId.UnlockB2_3000: gs.unlockB2 = true; break;
            case ShopItemId.UnlockC2_3000: gs.unlockC2 = true; break;

            case ShopItemId.AutoPlay_1950:
                gs.autoPlayUnlocked = true;
                break;
        }
    }

    void RefreshUI()
    {
        var gs = GameSession.Instance;
        if (gs == null) return;

        if (btnSpecialPrize)
        {
            // The special prize stays clickable even when sold out; only its label changes, and
            // CanBuy blocks the exchange at 10.
            bool buyable = gs.specialPrizes < 10;
            // Item buttons are always interactable, so selecting a blocked item can still show why
            // it cannot be bought; only the exchange button is gated.
            btnSpecialPrize.interactable = true;

            SetButtonLabel(
                btnSpecialPrize,
                buyable
                    ? $"エンディングが変化しました {gs.specialPrizes}/10"
                    : $"特殊景品は売り切れです {gs.specialPrizes}/10");

            ApplyDisabledVisual(btnSpecialPrize, false);
        }

        if (btnTimeItem)
        {
            bool buyable = !gs.timeItemBoughtToday;
            btnTimeItem.interactable = true;

            SetButtonLabel(
                btnTimeItem,
                buyable ? "時間アイテム（500枚）" : "時間アイテム（本日購入済）");

            ApplyDisabledVisual(btnTimeItem, false);
        }

        if (btnGuideBook)
        {
            // The label shows the next level to buy; for example, guideLevel 2 displays "攻略本
            // Lv3（100枚）".
            bool buyable = gs.guideLevel < 5;
            btnGuideBook.interactable = true;

            SetButtonLabel(
                btnGuideBook,
                buyable ? $"攻略本 Lv{gs.guideLevel + 1}（100枚）" : "攻略本（完了）");

            ApplyDisabledVisual(btnGuideBook, false);
        }

        // ★解禁3つ（1500）
        SetButtonLabel(btnUnlockA, gs.unlockA ? "シーン解禁 A（解禁済）" : "シーン解禁 A（1500枚）");
        SetButtonLabel(btnUnlockB, gs.unlockB ? "シーン解禁 B（解禁済）" : "シーン解禁 B（1500枚）");
        SetButtonLabel(btnUnlockC, gs.unlockC ? "シーン解禁 C（解禁済）" : "シーン解禁 C（1500枚）");

        // ★解禁3つ（16日目から 3000）
        bool unlock2Open = (gs.day >= 16);

        // Already-unlocked takes precedence over the day gate, then the price or the day-16 notice
        // is shown.
        SetButtonLabel(
            btnUnlockA2,
            gs.unlockA2 ? "シーン解禁 A2（解禁済）" :
            (unlock2Open ? "シーン解禁 A2（3000枚）" : "シーン解禁 A2（16日目～）"));

        SetButtonLabel(
            btnUnlockB2,
            gs.unlockB2 ? "シーン解禁 B2（解禁済）" :
            (unlock2Open ? "シーン解禁 B2（3000枚）" : "シーン解禁 B2（16日目～）"));

        SetButtonLabel(
            btnUnlockC2,
            gs.unlockC2 ? "シーン解禁 C2（解禁済）" :
            (unlock2Open ? "シーン解禁 C2（3000枚）" : "シーン解禁 C2（16日目～）"));

        // 見た目は常に「交換できそう」に見せる
        if (btnUnlockA) btnUnlockA.interactable = true;
        if (btnUnlockB) btnUnlockB.interactable = true;
        if (btnUnlockC) btnUnlockC.interactable = true;

        if (btnUnlockA2) btnUnlockA2.interactable = true;
        if (btnUnlockB2) btnUnlockB2.interactable = true;
        if (btnUnlockC2) btnUnlockC2.interactable = true;

        if (btnAutoPlay)
        {
            btnAutoPlay.interactable = true;

            SetButtonLabel(
                btnAutoPlay,
                gs.autoPlayUnlocked ? "オートプレイ（解禁済）" : "オートプレイ（1950枚）"
            );

            ApplyDisabledVisual(btnAutoPlay, false);
        }

        // Restores the idle text while nothing is selected; when an item is selected, the current
        // message is left in place.
        if (_selected == null)
            ShowIdleMessage();
    }

    void UpdateExchangeButtonUI()
    {
        if (!btnExchange) return;

        if (_selected == null)
        {
            btnExchange.interactable = false;
            SetExchangeGlow(false);
            return;
        }

        string reason;
        // Uses the same CanBuy rules as TryBuy, so glow and interactability follow the item limits
        // but not the medal balance.
        bool ok = CanBuy(_selected.Value, out reason);

        btnExchange.interactable = ok;
        SetExchangeGlow(ok);
    }

    void SetExchangeGlow(bool on)
    {
        if (exchangeButtonImage != null)
            exchangeButtonImage.color = on ? exchangeGlowColor : exchangeNormalColor;

        // The sprite is only swapped when a disabledSprite is assigned; otherwise only the colour
        // changes.
        if (btnExchange && disabledSprite)
        {
            var img = btnExchange.GetComponent<Image>();
            if (img)
                img.sprite = on ? _exchangeDefaultSprite : disabledSprite;
        }
    }

    void SetButtonLabel(Button btn, string text)
    {
        if (!btn) return;
        // Only the first TMP_Text that GetComponentInChildren returns is updated, so a button with
        // several texts has just that one changed.
        var tmp = btn.GetComponentInChildren<TMP_Text>();
        if (tmp) tmp.text = text;
    }

    void ApplyDisabledVisual(Button btn, bool disabled)
    {
        // Does nothing without a disabledSprite, matching SetExchangeGlow, so the buttons keep
        // whatever sprite they already have.
        if (!btn || !disabledSprite) return;
        var img = btn.GetComponent<Image>();
        if (!img) return;

        if (disabled)
        {
            img.sprite = disabledSprite;
            return;
        }

        // Restores the sprite cached in Start by matching the button reference; a button not
        // listed here keeps its current sprite.
        if (btn == btnSpecialPrize) img.sprite = _btnDefaultSpriteSpecial;
        else if (btn == btnTimeItem) img.sprite = _btnDefaultSpriteTime;
        else if (btn == btnGuideBook) img.sprite = _btnDefaultSpriteGuide;
        else if (btn == btnUnlockA) img.sprite = _btnDefaultSpriteA;
        else if (btn == btnUnlockB) img.sprite = _btnDefaultSpriteB;
        else if (btn == btnUnlockC) img.sprite = _btnDefaultSpriteC;
        else if (btn == btnUnlockA2) img.sprite = _btnDefaultSpriteA2;
        else if (btn == btnUnlockB2) img.sprite = _btnDefaultSpriteB2;
        else if (btn == btnUnlockC2) img.sprite = _btnDefaultSpriteC2;
        else if (btn == btnAutoPlay) img.sprite = _btnDefaultSpriteAutoPlay;
    }

    void SetMessage(string s)
    {
        if (messageText) messageText.text = s;
        // Every message is also written to the console with a [PrizeHub] prefix.
        Debug.Log("[PrizeHub] " + s);
    }

    /// <summary>
    /// Covers all six unlocks, while IsUnlock2 covers only the three day-16 ones and
    /// IsAlreadyUnlocked returns false for non-unlock items.
    /// </summary>
    bool IsSceneUnlock(ShopItemId id)
    {
        return (id == ShopItemId.UnlockA_1500 || id == ShopItemId.UnlockB_1500 || id == ShopItemId.UnlockC_1500 ||
                id == ShopItemId.UnlockA2_3000 || id == ShopItemId.UnlockB2_3000 || id == ShopItemId.UnlockC2_3000);
    }

    bool IsUnlock2(ShopItemId id)
    {
        return (id == ShopItemId.UnlockA2_3000 || id == ShopItemId.UnlockB2_3000 || id == ShopItemId.UnlockC2_3000);
    }

    bool IsAlreadyUnlocked(ShopItemId id, GameSession gs)
    {
        switch (id)
        {
            case ShopItemId.UnlockA_1500: return gs.unlockA;
            case ShopItemId.UnlockB_1500: return gs.unlockB;
            case ShopItemId.UnlockC_1500: return gs.unlockC;

            case ShopItemId.UnlockA2_3000: return gs.unlockA2;
            case ShopItemId.UnlockB2_3000: return gs.unlockB2;
            case ShopItemId.UnlockC2_3000: return gs.unlockC2;
        }
        return false;
    }
}
