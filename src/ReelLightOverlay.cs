/*
 * Paints nine Image cells, numbered 1 to 9, as a dimming overlay over the reels, with colour and
 * alpha set each frame. BeginGame resets the state for each game and increments gameToken.
 * NotifyTiming finds the rule for the current role and, when its timing matches, applies a keep
 * mask at once or after a delay through a coroutine. Update drops expired effect layers and calls
 * RefreshNow, which chooses in this order: forced blackout, special blink, hidden until the mask
 * is applied, then base, holes and effect layers. Coroutines check the token they captured against
 * gameToken, so a pending step from an earlier game does nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ReelLightOverlay : MonoBehaviour
{
    [Header("9 Cells (1..9) - size must be 9")]
    public Image[] cells = new Image[9];

    [Header("Base (Always On)")]
    public bool baseAlwaysOn = true;
    public Color baseColor = Color.black;
    [Range(0f, 1f)] public float baseAlpha = 0.6f;

    [Header("Visibility Control")]
    // 旧仕様では StopMax に消していた。ドライバが StopMax より前に出せるように、既定では隠し続けるだけにする。
    public bool hideOverlayUntilMaskApplied = true;

    // true: 条件が決まるまではスタン無しで隠す。ステージ3の「成立前の穴あき暗転なし」にも使う。
    public bool keepHiddenWhenNoKeepMask = true;

    // 演出レイヤーは、暗転穴あきの有無とは別に表示する。
    // ドライバ指示がONの場合だけ、演出レイヤー表示が有効化される。付与済みでも次のゲームから無効。
    public bool showEffectLayersOnlyWhenArmed = true;
    /// <summary>
    /// When true, effect layers are drawn while the overlay is still hidden, whether or not the
    /// arming flag is set. Once the mask is applied, layers are always drawn.
    /// </summary>
    public bool allowEffectLayersBeforeMask = false;

    [Header("Force Blackout")]
    [Tooltip("三連チャンス目フリーズ中の消灯色。真っ黒にしたくない場合は少し明るめにする")]
    public Color forceBlackoutColor = new Color(0.03f, 0.03f, 0.03f, 1f);
    [Tooltip("三連チャンス目フリーズ中の消灯の濃さ。1で真っ黒、0.6前後で暗め")]
    [Range(0f, 1f)] public float forceBlackoutAlpha = 0.65f;

    [Header("Role Rules")]
    public List<RoleRule> roleRules = new List<RoleRule>();

    [Header("Default")]
    public ApplyTiming defaultApplyTiming = ApplyTiming.Stop3;
    public List<int> defaultKeepCells = new List<int>();

    // Driver指示（ドライバ指示 / 演出レイヤー1〜3）
    private readonly List<RuntimeLayer> layers = new List<RuntimeLayer>();

    // 次ゲーム用の一時演出レイヤー表示。消灯や穴あきの条件とは独立して管理する。
    private bool tempShowEffectLayersThisGame = false;

    // 消灯(MaxBet開始)され「removeMask=false」で定着している間は StopMax の穴あき適用を無視する
    private bool forceBlackoutActive = false;

    // AI / Driverからの一時指示（次ゲームだけ）
    private float tempMaskDelayThisGame = 0f;
    private float tempMaskDurationThisGame = 0f;

    // 現在ゲームの状態
    private Role currentRole = Role.None;
    private bool maskAppliedThisGame = false;   // このゲームでマスクを適用済みか
    private bool hasActiveKeepMask = false;     // 現状、穴あき表示中か
    private List<int> activeKeepMask = null;    // 現状のkeepセル（1..9）
    private bool keepMaskBlink = false;
    private float keepMaskBlinkInterval = 0.5f;

    /// <summary>
    /// Captured by DelayThenApplyMask and EndMaskAfter, which do nothing if the value has changed
    /// by the time they wake.
    /// </summary>
    private int gameToken = 0; // 行き来対策（前ゲームのコルーチンを無効化）
    private Coroutine maskDelayRoutine;
    private Coroutine maskEndRoutine;

    // 擬似アドベンチャーモード用のスキャンライン制御
    private bool specialBlinkActive = false;
    /// <summary>
    /// Seconds per phase of the scanline blink. Each phase is shown or hidden by whether
    /// floor(Time.time / interval) is even.
    /// </summary>
    private float specialBlinkInterval = 0.05f;

    // Driver / REEL:SPECIAL:CHANCE_BLINK_ADV から呼ぶ
    public void SetTempShowEffectLayersThisGame(bool on)
    {
        tempShowEffectLayersThisGame = on;
        RefreshNow();
    }

    /// <summary>
    /// While on, NotifyTiming, AddEffectLayerNow and StartSpecialBlinkUntilNextGame have no effect.
    /// Turning it off does not bring back cleared layers or stopped coroutines, but the existing
    /// keep mask state is shown again. BeginGame does not reset this flag.
    /// </summary>
    public void SetForceBlackout(bool on)
    {
        forceBlackoutActive = on;

        // 強制消灯開始時はリール独自のスキャンラインもすべて停止させる
        if (on)
        {
            specialBlinkActive = false;
            layers.Clear();
            
            // 実行中のディレイ待ち等も停止
            if (maskDelayRoutine != null) { StopCoroutine(maskDelayRoutine); maskDelayRoutine = null; }
            if (maskEndRoutine != null) { StopCoroutine(maskEndRoutine); maskEndRoutine = null; }
        }

        RefreshNow();
    }

    public void SetTempMaskDelayThisGame(float seconds)
    {
        tempMaskDelayThisGame = Mathf.Max(0f, seconds);
    }

    public void SetTempMaskDurationThisGame(float seconds)
    {
        tempMaskDurationThisGame = Mathf.Max(0f, seconds);
    }

    // ---------------- Public API ----------------
    public void BeginGame(Role role)
    {
        gameToken++;

        if (maskDelayRoutine != null) { StopCoroutine(maskDelayRoutine); maskDelayRoutine = null; }
        if (maskEndRoutine != null) { StopCoroutine(maskEndRoutine); maskEndRoutine = null; }

        currentRole = role;
        maskAppliedThisGame = false;

        hasActiveKeepMask = false;
        activeKeepMask = null;
        keepMaskBlink = false;

        // 演出許可はゲーム終わりで毎ゲーム初期化。付与済み状態は残さない。
        tempShowEffectLayersThisGame = false;

        // ゲーム開始でスキャンラインのみオフ
        specialBlinkActive = false;

        // 一時指示はゲーム終了（開始時）に必ず初期化
        tempMaskDelayThisGame = 0f;
        tempMaskDurationThisGame = 0f;

        RefreshNow();
    }

    // timing は ApplyTiming（1..3）で渡す
    public void NotifyTiming(ApplyTiming timing)
    {
        if (forceBlackoutActive)
        {
            RefreshNow();
            return;
        }

        // 既にマスク適用済みなら二重適用しない
        if (maskAppliedThisGame && hasActiveKeepMask) return;

        RoleRule rule = FindRule(currentRole);

        ApplyTiming actualTiming = defaultApplyTiming;
        List<int> keep = defaultKeepCells;
        bool disableMask = false;
        float maskDelay = 0f;
        float maskDuration = 0f;

        if (rule != null)
        {
            actualTiming = rule.applyTiming;
            keep = rule.keepCells;
            disableMask = rule.disableMask;
            maskDelay = Mathf.Max(0f, rule.maskDelay);
            maskDuration = Mathf.Max(0f, rule.maskDuration);
        }

        // タイミング一致しない場合は無視
        if (actualTiming != timing) return;

        // 一時指示を加算
        float delay = Mathf.Max(0f, maskDelay + Mathf.Max(0f, tempMaskDelayThisGame));
        float duration = Mathf.Max(0f, maskDuration + Mathf.Max(0f, tempMaskDurationThisGame));

        // 前回の待機が残っていたら止める（行き来対策）
        if (maskDelayRoutine != null) { StopCoroutine(maskDelayRoutine); maskDelayRoutine = null; }
        if (maskEndRoutine != null) { StopCoroutine(maskEndRoutine); maskEndRoutine = null; }

        int token = gameToken;

        if (delay > 0f)
        {
            maskDelayRoutine = StartCoroutine(DelayThenApplyMask(token, rule, keep, disableMask, delay, duration));
        }
        else
        {
            ApplyMaskNow(rule, keep, disableMask, duration);
        }
    }

    /// <summary>
    /// WaitForSeconds uses scaled time. The rule may be null here and is passed on unchanged.
    /// </summary>
    private System.Collections.IEnumerator DelayThenApplyMask(int token, RoleRule rule, List<int> keep, bool disable, float delay, float duration)
    {
        yield return new WaitForSeconds(delay);

        if (token != gameToken) yield break; // ゲームが変わっている
        if (forceBlackoutActive) yield break;

        ApplyMaskNow(rule, keep, disable, duration);

        maskDelayRoutine = null;
    }

    private void ApplyMaskNow(RoleRule rule, List<int> keep, bool disable, float duration)
    {
        if (forceBlackoutActive)
        {
            RefreshNow();
            return;
        }

        // disableMask wins even when cells are listed. A null list and an empty list are handled
        // the same as disableMask.
        if (disable || keep == null || keep.Count == 0)
        {
            // 穴あき無し：消灯後の次ゲームを含め、条件が決まるまでは隠したまま。
            // ドライバ指示のON/OFFで演出レイヤー表示は別途制御する。
            hasActiveKeepMask = false;
            activeKeepMask = null;
            maskAppliedThisGame = !keepHiddenWhenNoKeepMask;
            RefreshNow();
            return;
        }

        maskAppliedThisGame = true;
        hasActiveKeepMask = true;
        // Stores the list itself, not a copy, so changes to the rule's list or defaultKeepCells
        // change the holes on the next refresh.
        activeKeepMask = keep;

        // Default cells with no rule never blink and keep the 0.5 second interval.
        keepMaskBlink = (rule != null) && rule.maskBlink;
        keepMaskBlinkInterval = (rule != null) ? rule.maskBlinkInterval : 0.5f;

        RefreshNow();

        // duration指定あり：一定時間後に「次ゲーム開始（次Stop確定）で解除」に戻す
        if (duration > 0f)
        {
            int token = gameToken;

            if (maskEndRoutine != null) { StopCoroutine(maskEndRoutine); maskEndRoutine = null; }
            maskEndRoutine = StartCoroutine(EndMaskAfter(token, duration));
        }
    }

    /// <summary>
    /// Removes the holes after the duration but leaves maskAppliedThisGame true, so the base over
    /// all nine cells stays visible until the next BeginGame.
    /// </summary>
    private System.Collections.IEnumerator EndMaskAfter(int token, float duration)
    {
        yield return new WaitForSeconds(duration);

        if (token != gameToken) yield break;
        if (forceBlackoutActive) yield break;

        hasActiveKeepMask = false;
        activeKeepMask = null;

        // 「次ゲーム開始（次Stop確定）で解除に戻す」仕様
        maskAppliedThisGame = true;

        keepMaskBlink = false;

        RefreshNow();
        maskEndRoutine = null;
    }

    // ---------------- Effect layers ----------------
    public void AddEffectLayerNow(LayerSettings settings)
    {
        if (settings == null) return;

        if (forceBlackoutActive) return;

        layers.Add(new RuntimeLayer
        {
            settings = settings,
            endTime = Time.time + Mathf.Max(0.02f, settings.duration)
        });

        RefreshNow();
    }

    public void ClearEffectLayers()
    {
        layers.Clear();
        RefreshNow();
    }

    // ---------------- Special Chance Blink ----------------
    public void StartSpecialBlinkUntilNextGame(float blinkInterval = 0.05f)
    {
        if (forceBlackoutActive) return;
        specialBlinkActive = true;
        specialBlinkInterval = Mathf.Max(0.02f, blinkInterval);
        RefreshNow();
    }

    public void StopSpecialBlink()
    {
        specialBlinkActive = false;
        RefreshNow();
    }

    private void Update()
    {
        // layer期限切れ除去
        float now = Time.time;
        // Walks backwards so that RemoveAt does not shift an entry that has not been checked yet.
        // The refresh every frame is what drives all the time-based blinking.
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            if (now > layers[i].endTime) layers.RemoveAt(i);
        }

        RefreshNow();
    }

    private void RefreshNow()
    {
        if (cells == null || cells.Length != 9) return;

        // ---- Force Blackout Priority ----
        if (forceBlackoutActive)
        {
            ApplyForceBlackout();
            return;
        }

        // ---- Normal Overlay Logic ----

        // ① まず全部透明
        for (int i = 0; i < 9; i++)
        {
            if (cells[i])
            {
                var c = cells[i].color;
                c.a = 0f;
                cells[i].color = c;
            }
        }

        // 2. 擬似アドベンチャーモードのスキャンライン
        if (specialBlinkActive)
        {
            // For example, with the default interval of 0.05, Time.time 0.12 gives floor 2, which
            // is even, so the cells show. Time.time 0.17 gives 3, so they are hidden. Cells 2, 5,
            // 7 and 9 stay transparent, and the early return means no base, holes or effect layers
            // are drawn.
            bool blinkShow = Mathf.FloorToInt(Time.time / specialBlinkInterval) % 2 == 0;
            int[] scanlineCells = { 1, 3, 4, 6, 8 };

            foreach (int cellNum in scanlineCells)
            {
                int idx = cellNum - 1;
                if (idx >= 0 && idx < 9 && cells[idx])
                {
                    Color c = baseColor;
                    c.a = blinkShow ? baseAlpha : 0f;
                    cells[idx].color = c;
                }
            }
            return;
        }

        // 3. 穴あき条件が成立するまでは、演出レイヤーだけを許可制で出す
        if (hideOverlayUntilMaskApplied && !maskAppliedThisGame)
        {
            if (allowEffectLayersBeforeMask || (showEffectLayersOnlyWhenArmed && tempShowEffectLayersThisGame))
            {
                ApplyEffectLayers();
            }
            return;
        }

        // 4. ベース
        if (baseAlwaysOn)
        {
            for (int i = 0; i < 9; i++)
            {
                if (cells[i])
                {
                    Color c = baseColor;
                    c.a = baseAlpha;
                    cells[i].color = c;
                }
            }
        }

        // ③ STopごと以外の穴あき
        if (hasActiveKeepMask && activeKeepMask != null)
        {
            for (int cell = 1; cell <= 9; cell++)
            {
                if (!activeKeepMask.Contains(cell))
                {
                    int idx = cell - 1;
                    if (cells[idx])
                    {
                        // After the base step this is baseColor, or a transparent colour when
                        // baseAlwaysOn is false, so blinking holes use the base RGB.
                        Color c = cells[idx].color;

                        if (keepMaskBlink)
                        {
                            // フラグONのときだけ点滅（baseAlpha と 0 の交互）
                            bool blinkShow = Mathf.FloorToInt(Time.time / keepMaskBlinkInterval) % 2 == 0;
                            c.a = blinkShow ? baseAlpha : 0f;
                        }
                        else
                        {
                            // フラグOFFは従来通り消灯（完全に真っ黒）
                            c.a = 0f;
                        }

                        cells[idx].color = c;
                    }
                }
            }
        }

        // ④ Driver演出レイヤー
        ApplyEffectLayers();
    }

    private void ApplyForceBlackout()
    {
        for (int i = 0; i < 9; i++)
        {
            if (cells[i])
            {
                // 消灯段では穴あきよりも強制消灯を優先する。3連チャンス目中は1〜9を指定色のまま維持。
                // Re-enables Images that may have been disabled elsewhere, so the blackout always
                // covers all nine cells.
                cells[i].enabled = true;

                Color c = forceBlackoutColor;
                c.a = forceBlackoutAlpha;
                cells[i].color = c;
            }
        }
    }

    /// <summary>
    /// Each blinking layer works out its own phase from its blinkInterval. A layer in its off phase
    /// leaves the cells as earlier steps painted them.
    /// </summary>
    private void ApplyEffectLayers()
    {
        if (forceBlackoutActive) return;

        float now = Time.time;
        foreach (var L in layers)
        {
            if (L?.settings == null) continue;

            bool layerOn = true;
            if (L.settings.blink)
            {
                layerOn = Mathf.FloorToInt(now / L.settings.blinkInterval) % 2 == 0;
            }
            if (!layerOn) continue;

            // LCD演出レイヤーも擬似アドベンチャーモードの風景スキャンラインを破壊しないよう配慮する
            if (L.settings.applyToAll)
            {
                for (int i = 0; i < 9; i++)
                {
                    int cellNum = i + 1;
                    // Cells 2, 5, 7 and 9 are left as they are while the special blink flag is
                    // set.
                    if (specialBlinkActive && (cellNum == 2 || cellNum == 5 || cellNum == 7 || cellNum == 9)) continue;
                    SetCell(i, L.settings.color, L.settings.alpha);
                }
            }
            else
            {
                foreach (int cell in L.settings.targetCells)
                {
                    // Numbers outside 1 to 9 in targetCells are skipped. Duplicate numbers just
                    // paint the same cell twice.
                    if (cell < 1 || cell > 9) continue;
                    if (specialBlinkActive && (cell == 2 || cell == 5 || cell == 7 || cell == 9)) continue;
                    SetCell(cell - 1, L.settings.color, L.settings.alpha);
                }
            }
        }
    }

    /// <summary>
    /// Replaces the whole colour of the cell, RGB as well as alpha.
    /// </summary>
    private void SetCell(int idx, Color color, float alpha)
    {
        if (idx < 0 || idx >= 9) return;
        if (!cells[idx]) return;

        color.a = alpha;
        cells[idx].color = color;
    }

    private RoleRule FindRule(Role role)
    {
        foreach (var r in roleRules)
        {
            if (r != null && r.role == role) return r;
        }
        return null;
    }

    /// <summary>
    /// Also resets maskAppliedThisGame, so with hideOverlayUntilMaskApplied the overlay goes
    /// hidden. It does not change gameToken or stop coroutines, so a pending delayed mask can still
    /// apply in this game.
    /// </summary>
    public void StopSpecialBlinkAndHide()
    {
        specialBlinkActive = false;
        hasActiveKeepMask = false;
        activeKeepMask = null;
        keepMaskBlink = false;
        maskAppliedThisGame = false;

        ClearEffectLayers();
        RefreshNow();
    }

    [System.Serializable]
    public class RoleRule
    {
        public Role role;
        public ApplyTiming applyTiming = ApplyTiming.Stop3;
        public List<int> keepCells = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
        public bool disableMask = false;

        [Header("Mask Delay (Role)")]
        [Min(0f)] public float maskDelay = 0f;

        [Header("Mask Duration (Role)")]
        [Min(0f)] public float maskDuration = 0f;

        [Header("Mask Blink")]
        public bool maskBlink = false;
        /// <summary>
        /// The Min attribute only limits what the inspector accepts. The code passes this value
        /// through without clamping it.
        /// </summary>
        [Min(0.05f)] public float maskBlinkInterval = 0.5f;

    }

    [System.Serializable]
    public class LayerSettings
    {
        public bool applyToAll = false;
        public float delay = 0f;
        public bool blink = false;
        public List<int> targetCells = new List<int>();
        public float duration = 0.5f;
        public Color color = Color.yellow;
        [Range(0f, 1f)] public float alpha = 1f;
        public float blinkInterval = 0.12f;
    }

    private class RuntimeLayer
    {
        public LayerSettings settings;
        public float endTime;
    }

    /// <summary>
    /// Explicit values 0 to 3. NotifyTiming compares them only for equality, with no ordering.
    /// </summary>
    public enum ApplyTiming { MaxBet = 0, Stop1 = 1, Stop2 = 2, Stop3 = 3 }
}
