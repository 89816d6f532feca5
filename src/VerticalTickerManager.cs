/*
 * Scrolls a vertical text strip upward inside a masked window while gm.currentState is one of the
 * enabled states, and tints the text and background to match that state. Two copies of the text,
 * tickerRect and a clone made by PrepareCloneIfNeeded, leapfrog each other so the strip looks
 * endless. Visibility is decided in ApplyVisibility, which is reached both from the OnStateChanged
 * handler and from a PollLoop that rereads gm.currentState at a real-time interval. The handler
 * records _lastState, so the next poll finds nothing to do. While shown, Flow2Loop moves and
 * recolors the text every frame, and BGPulseLoop drives the background alpha or rainbow, with
 * SyncStateColor supplying the state color. All timing uses unscaled time, so a Time.timeScale of
 * 0 does not stop the effects.
 */
using UnityEngine; using TMPro; using UnityEngine.UI; using System; using System.Collections;
public class VerticalTickerManager : MonoBehaviour
{
    [Header("Refs")]
    public GameManager gm;
    [Tooltip("RectMask2Dが付いてる窓(TickerMask)のRectTransform")]
    public RectTransform maskRect;
    [Tooltip("動かすTMPのRectTransform（TickerTMP）")]
    public RectTransform tickerRect;
    [Tooltip("縦文字のTMP（TickerTMP）")]
    public TextMeshProUGUI tickerTMP;
    [Tooltip("背景Image（TickerBG）※任意")]
    public Image bgImage;

    [Header("Show States")]
    public bool enableInCZ = true;
    public bool enableInST = true;
    public bool enableInUpperCZ = true;
    public bool enableInUpperST = true;
    public bool enableInBonus = true;

    [Header("Text (vertical)")]
    [TextArea] public string alwaysText = "セ\nリ\nフ\n発\n生\nで\nチ\nャ\nン\nス\n？";
    [Header("Flow")]
    public float speedPxPerSec = 320f;
    [Tooltip("つなぎ目の余白(px)。大きいほど切れにくい/リールっぽい")]
    public float gap = 35f;

    [Tooltip("手動オフセット（useManualOffsets=true の時だけ使う）")]
    public float startYOffset = -140f;
    public float endYOffset = 140f;
    [Tooltip("手動でstart/endを固定したいならtrue（基本false推奨）")]
    public bool useManualOffsets = false;

    [Header("BG Pulse (background only)")]
    public bool bgPulse = true;
    [Tooltip("背景の点滅周期（秒）※長いほど落ち着く")]
    public float bgPulsePeriod = 2.4f;
    [Range(0f, 1f)] public float bgPulseMin = 0.03f;
    [Range(0f, 1f)] public float bgPulseMax = 0.22f;
    public AnimationCurve bgPulseCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("CZ Smooth Color Loop")]
    public bool czSmoothColorLoop = true;
    [Tooltip("UpperCZ中もCZ色ローテを使う")]
    public bool czSmoothColorLoopInUpperCZ = true;
    [Tooltip("CZ中の色ローテ速度。大きいほど速い")]
    public float czSmoothColorLoopSpeed = 0.65f;
    [Range(0f, 1f)]
    [Tooltip("薄い色へ寄せる強さ。大きいほど白っぽくなる")]
    public float czLightBlend = 0.65f;
    [Tooltip("CZ白のときだけ、完全な白で見えにくい場合に少し青白くする")]
    public Color czLightWhiteColor = new Color(0.85f, 0.95f, 1f, 1f);

    [Header("ST Smooth Color Loop")]
    public bool stSmoothColorLoop = true;
    [Tooltip("ST中の紫⇔ピンク原色ローテ速度。大きいほど速い")]
    public float stSmoothColorLoopSpeed = 0.75f;
    [Tooltip("ST中の原色紫")]
    public Color stLoopPurple = new Color(0.55f, 0f, 1f, 1f);
    [Tooltip("ST中の原色ピンク")]
    public Color stLoopPink = new Color(1f, 0f, 0.65f, 1f);

    [Header("ST Text Flash")]
    public bool textFlashInST = true;
    [Tooltip("ST中の文字色点滅周期。小さいほど激しい")]
    public float stTextFlashPeriod = 0.12f;
    [Tooltip("ST中の文字点滅の暗い側")]
    public Color stTextFlashDark = new Color(1f, 0f, 0.45f, 1f);
    [Tooltip("ST中の文字点滅の明るい側")]
    public Color stTextFlashBright = new Color(1f, 0.85f, 1f, 1f);
    [Tooltip("trueならパキパキ点滅、falseなら滑らかに点滅")]
    public bool stTextHardFlash = true;

    [Header("Upper ST Rainbow BG")]
    public bool rainbowInUpperST = true;
    [Tooltip("上位ST中の虹色変化速度。大きいほど速い")]
    public float upperStRainbowSpeed = 0.75f;
    [Range(0f, 1f)]
    [Tooltip("上位ST中の背景アルファ")]
    public float upperStRainbowAlpha = 0.85f;
    [Range(0f, 1f)]
    [Tooltip("虹色の彩度。1に近いほど派手")]
    public float upperStRainbowSaturation = 1f;
    [Range(0f, 1f)]
    [Tooltip("虹色の明るさ。1に近いほど明るい")]
    public float upperStRainbowValue = 1f;
    [Tooltip("trueなら上位ST中にアルファも少しだけ揺らす")]
    public bool upperStRainbowAlphaWave = true;
    [Range(0f, 1f)]
    [Tooltip("アルファ揺れの下限")]
    public float upperStRainbowAlphaMin = 0.55f;
    [Range(0f, 1f)]
    [Tooltip("アルファ揺れの上限")]
    public float upperStRainbowAlphaMax = 0.95f;
    [Tooltip("アルファ揺れの速度")]
    public float upperStRainbowAlphaWaveSpeed = 1.4f;

    [Header("Bonus Rainbow BG / Text")]
    public bool rainbowInBonus = true;
    [Tooltip("BONUS中の背景虹色変化速度。大きいほど速い")]
    public float bonusRainbowSpeed = 0.85f;
    [Range(0f, 1f)]
    [Tooltip("BONUS中の背景アルファ")]
    public float bonusRainbowAlpha = 0.85f;
    [Range(0f, 1f)]
    [Tooltip("BONUS中の背景虹の彩度")]
    public float bonusRainbowSaturation = 1f;
    [Range(0f, 1f)]
    [Tooltip("BONUS中の背景虹の明るさ")]
    public float bonusRainbowValue = 1f;
    [Tooltip("BONUS中の文字も虹色にする")]
    public bool bonusTextRainbow = true;
    [Tooltip("BONUS中の文字虹色変化速度。大きいほど速い")]
    public float bonusTextRainbowSpeed = 1.15f;
    [Range(0f, 1f)]
    [Tooltip("BONUS中の文字虹の彩度")]
    public float bonusTextRainbowSaturation = 1f;
    [Range(0f, 1f)]
    [Tooltip("BONUS中の文字虹の明るさ")]
    public float bonusTextRainbowValue = 1f;

    [Header("Upper ST Text Flash")]
    public bool textFlashInUpperST = true;
    [Tooltip("上位ST中の文字色点滅周期。小さいほど激しい")]
    public float upperStTextFlashPeriod = 0.08f;
    [Tooltip("文字点滅の暗い側。濃い紫")]
    public Color upperStTextFlashDark = new Color(0.45f, 0f, 1f, 1f);
    [Tooltip("文字点滅の明るい側。白紫")]
    public Color upperStTextFlashBright = new Color(1f, 0.75f, 1f, 1f);
    [Tooltip("trueならパキパキ点滅、falseなら滑らかに点滅")]
    public bool upperStTextHardFlash = true;

    /// <summary>
    /// Color that RestoreTextColorIfNeeded puts back. It is taken from tickerTMP at Awake and again
    /// at each StartTicker, before that start applies any state tint.
    /// </summary>
    private Color _baseTextColor = Color.white;
    /// <summary>
    /// _pieceH is the measured height of one text piece (at least 1). _startY is where the first
    /// piece enters. _topOutY is the y at which a piece has left the top and is moved below its
    /// partner.
    /// </summary>
    private float _pieceH, _topOutY, _startY;
    private float _stTextFlashTimer = 0f;
    private bool _stTextBrightNow = false;
    private float _bonusRainbowHue = 0f;
    private float _bonusTextRainbowHue = 0f;
    private float _upperStTextFlashTimer = 0f;
    private bool _upperStTextBrightNow = false;
    [Header("State Colors")]
    public Color stColor = new Color(1f, 0.4f, 0.7f);
    public Color upperStColor = new Color(0.6f, 0.2f, 1f);

    [Tooltip("BONUS中の7色ローテ速度（秒）。小さいほど速い")]
    public float bonusColorStep = 0.18f;
    private Color[] _bonusColors = new Color[]
    {
        Color.red,
        new Color(1f, 0.5f, 0f),
        Color.yellow,
        Color.green,
        Color.cyan,
        Color.blue,
        new Color(0.7f, 0f, 1f)
    };
    /// <summary>
    /// Steps through the _bonusColors entries, wrapping modulo their count, each time
    /// _bonusColorTimer reaches bonusColorStep.
    /// </summary>
    private int _bonusColorIndex;
    private float _bonusColorTimer;
    private float _upperStRainbowHue = 0f;
    private float _upperStRainbowAlphaTimer = 0f;

    [Header("Safety: Force hide in Normal")]
    [Tooltip("OnStateChangedが来ない/取り逃がすケースでも、一定間隔でgm.currentStateを見て強制同期する")]
    public bool pollState = true;
    [Tooltip("state同期の間隔(秒) 0.1〜0.25が無難")]
    public float pollInterval = 0.15f;

    /// <summary>
    /// Handles kept so that a restart can stop the old coroutine before starting a new one.
    /// </summary>
    private Coroutine _flowCo, _bgPulseCo, _pollCo;
    /// <summary>
    /// Flow2Loop and BGPulseLoop check this each pass and exit once it is false.
    /// </summary>
    private bool _running;
    /// <summary>
    /// The last value ApplyVisibility acted on; repeated calls with the same value do nothing.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Starts as the enum cast of -1. SyncByCurrentState returns early only when this equals the
    /// current state and the visibility already matches.
    /// </summary>
    private GameManager.GameState _lastState = (GameManager.GameState)(-1);

    /// <summary>
    /// Clone of tickerRect and its text component. This second piece fills the space while the
    /// other wraps around.
    /// </summary>
    private RectTransform _rectB;
    private TextMeshProUGUI _tmpB;

    /// <summary>
    /// Runs before OnEnable and Start. It records the authored text color before any tint, hides
    /// everything, and creates the clone so later calls find it ready.
    /// </summary>
    void Awake()
    {
        if (tickerTMP != null) _baseTextColor = tickerTMP.color;
        HardHide();
        // HardHide ran before the clone existed, so PrepareCloneIfNeeded disables the clone's text
        // and zeroes its alpha itself.
        PrepareCloneIfNeeded();
    }

    void Start()
    {
        // Start runs after OnEnable, so this repeats the forced sync once the scene has finished
        // its Awake and OnEnable calls.
        SyncByCurrentState(true);
    }

    void OnEnable()
    {
        // Removed again in OnDisable. With gm null no event arrives, and SyncByCurrentState keeps
        // everything hidden.
        if (gm != null) gm.OnStateChanged += HandleStateChanged;
        SyncByCurrentState(true);

        if (pollState)
        {
            // Stopping the old handle first keeps a re-enable from leaving two PollLoops running.
            if (_pollCo != null) StopCoroutine(_pollCo);
            _pollCo = StartCoroutine(PollLoop());
        }
    }

    void OnDisable()
    {
        // Unsubscribing keeps events from reaching a disabled ticker. StopTicker and HardHide
        // leave _visible as it was.
        if (gm != null) gm.OnStateChanged -= HandleStateChanged;

        if (_pollCo != null) StopCoroutine(_pollCo);
        _pollCo = null;

        StopTicker();
        HardHide();
    }

    /// <summary>
    /// True only for the five listed states whose enable flag is on. Every other state hides the
    /// ticker.
    /// </summary>
    bool ShouldShow(GameManager.GameState now)
    {
        if (enableInCZ && now == GameManager.GameState.CZ) return true;
        if (enableInUpperCZ && now == GameManager.GameState.UpperCZ) return true;
        if (enableInST && now == GameManager.GameState.ST) return true;
        if (enableInUpperST && now == GameManager.GameState.UpperST) return true;
        if (enableInBonus && now == GameManager.GameState.Bonus) return true;
        return false;
    }

    void HandleStateChanged(GameManager.GameState prev, GameManager.GameState now)
    {
        // Recording the state here makes the next poll's sync return early, so it does not repeat
        // the entry resets below.
        _lastState = now;

        // STに入ったら文字点滅リセット
        if (now == GameManager.GameState.ST)
        {
            _stTextFlashTimer = 0f;
            _stTextBrightNow = false;
        }

        if (now == GameManager.GameState.Bonus)
        {
            _bonusColorIndex = 0;
            _bonusColorTimer = 0f;
            _bonusRainbowHue = 0f;
            _bonusTextRainbowHue = 0f;
        }

        // 上位STに入ったら虹色リセット
        if (now == GameManager.GameState.UpperST)
        {
            _upperStRainbowHue = 0f;
            _upperStRainbowAlphaTimer = 0f;
            _upperStTextFlashTimer = 0f;
            _upperStTextBrightNow = false;
        }
        else if (now != GameManager.GameState.Bonus && now != GameManager.GameState.ST)
        {
            // Runs even while hidden. Because ApplyTextColor keeps each text's alpha, this cannot
            // make hidden text appear.
            RestoreTextColorIfNeeded();
        }

        ApplyVisibility(ShouldShow(now));
        // Only writes when bgImage exists. In the CZ and ST cases it keeps the current alpha, so
        // the alpha set by StartTicker or BGPulseLoop survives.
        SyncStateColor();
        UpdateTickerTextColorByState();
    }

    IEnumerator PollLoop()
    {
        // 1フレーム毎ではなく軽い間隔で回す
        var wait = new WaitForSecondsRealtime(Mathf.Max(0.05f, pollInterval));

        while (true)
        {
            // A non-forced sync returns early unless the state or the wanted visibility has
            // changed.
            SyncByCurrentState(false);

            if (gm != null && gm.currentState == GameManager.GameState.Bonus)
            {
                UpdateBonusColor();
                if (rainbowInBonus) UpdateBonusRainbow();
            }

            // Colors are also updated here, not only in Flow2Loop and BGPulseLoop, so they track
            // the state while those loops are stopped. HardHide disabled the components, so these
            // writes do not show while hidden.
            UpdateTickerTextColorByState();
            SyncStateColor();

            yield return wait;
        }
    }

    // ---- ここが本体：現在gmの状態を見て、表示/非表示とTickerのStart/Stopを必ず揃える ----
    void SyncByCurrentState(bool forceStopFirst)
    {
        // With forceStopFirst, the ticker is rebuilt from _startY with freshly measured text
        // whenever the state wants it shown.
        if (forceStopFirst)
        {
            // まず強制停止（状態IDが変わっただけ等の取りこぼし対策）
            StopTicker();
            // Marked hidden as well, or ApplyVisibility below would take it as still shown and not
            // start it again.
            ApplyVisibility(false);
        }

        if (gm == null)
        {
            ApplyVisibility(false);
            return;
        }

        var now = gm.currentState;
        bool want = ShouldShow(now);

        // pollは軽いので、変化がない時は何もしない（GCも抑える）
        if (_lastState.Equals(now) && _visible == want) return;

        // STに入ったら文字点滅リセット
        if (now == GameManager.GameState.ST && _lastState != GameManager.GameState.ST)
        {
            // The resets in this method run only on entry, judged against _lastState, so a poll
            // during an ongoing ST keeps the flash phase.
            _stTextFlashTimer = 0f;
            _stTextBrightNow = false;
        }

        if (now == GameManager.GameState.Bonus && _lastState != GameManager.GameState.Bonus)
        {
            _bonusColorIndex = 0;
            _bonusColorTimer = 0f;
            _bonusRainbowHue = 0f;
            _bonusTextRainbowHue = 0f;
        }

        // 上位STに入ったら虹色リセット
        if (now == GameManager.GameState.UpperST && _lastState != GameManager.GameState.UpperST)
        {
            _upperStRainbowHue = 0f;
            _upperStRainbowAlphaTimer = 0f;
            _upperStTextFlashTimer = 0f;
            _upperStTextBrightNow = false;
        }

        // ST/UpperST/Bonus中以外で通常色に戻す
        if (now != GameManager.GameState.Bonus && now != GameManager.GameState.ST && now != GameManager.GameState.UpperST)
        {
            RestoreTextColorIfNeeded();
        }

        // Updated only after the entry checks above, because they compare against the previous
        // value.
        _lastState = now;
        ApplyVisibility(want);
    }

    /// <summary>
    /// Showing starts the ticker only on a change from hidden to shown. Hiding stops it and forces
    /// everything invisible only on a change from shown to hidden.
    /// </summary>
    void ApplyVisibility(bool on)
    {
        if (on) { if (_visible) return; _visible = true; StartTicker(); }
        else
        {
            if (!_visible) return;
            _visible = false;
            StopTicker();
            HardHide();
        }
    }

    /// <summary>
    /// Makes the second piece once, as a copy of tickerRect's whole GameObject under the same
    /// parent with a _B suffix. The copy carries the same components and settings as the first
    /// piece had at that moment.
    /// </summary>
    void PrepareCloneIfNeeded()
    {
        if (tickerRect == null || tickerTMP == null) return;
        if (_rectB != null && _tmpB != null) return;

        var go = Instantiate(tickerRect.gameObject, tickerRect.parent);
        go.name = tickerRect.gameObject.name + "_B";
        _rectB = go.GetComponent<RectTransform>();
        // Searches the clone and its children, inactive ones included.
        _tmpB = go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (_tmpB == null) _tmpB = go.GetComponent<TextMeshProUGUI>();

        if (_tmpB != null)
        {
            _tmpB.enabled = false;
            SetAlpha(_tmpB, 0f);
        }

        // From here on only the text component is toggled; the clone's GameObject stays active.
        if (_rectB != null) _rectB.gameObject.SetActive(true);
    }

    void StartTicker()
    {
        // A second call while running does nothing. If references are missing, _running is cleared
        // again so a later call can retry.
        if (_running) return;
        _running = true;

        PrepareCloneIfNeeded();

        if (tickerTMP == null || tickerRect == null || maskRect == null || _rectB == null || _tmpB == null)
        {
            _running = false;
            return;
        }

        // Both pieces get the same text, so either can follow the other.
        tickerTMP.text = alwaysText;
        _tmpB.text = alwaysText;

        tickerTMP.enabled = true;
        _tmpB.enabled = true;

        // ForceMeshUpdate lays out the new text immediately, so preferredHeight reflects
        // alwaysText rather than the previous contents. The floor of 1 keeps the piece height
        // above zero.
        tickerTMP.ForceMeshUpdate();
        _tmpB.ForceMeshUpdate();
        _pieceH = Mathf.Max(1f, tickerTMP.preferredHeight);

        // RecalcBounds uses _pieceH, so it must follow the measurement.
        RecalcBounds();

        var a = tickerRect.anchoredPosition;
        var b = _rectB.anchoredPosition;

        a.y = _startY;
        // Example: with _startY -242, a piece height of 500 and a gap of 35, B starts at -242 -
        // 535 = -777, one piece plus gap below A.
        b.y = _startY - (_pieceH + gap);

        tickerRect.anchoredPosition = a;
        _rectB.anchoredPosition = b;

        _baseTextColor = tickerTMP.color;

        // HardHide left both alphas at 0, and ApplyTextColor preserves alpha, so the alphas must
        // be raised here for the text to show.
        SetAlpha(tickerTMP, 1f);
        SetAlpha(_tmpB, 1f);

        // Start時点ですでに状態が変わっていても、状態ごとの上書き処理を同じ基準で行う
        if (gm != null && gm.currentState == GameManager.GameState.ST)
        {
            _stTextFlashTimer = 0f;
            _stTextBrightNow = false;
        }

        if (gm != null && gm.currentState == GameManager.GameState.Bonus)
        {
            _bonusColorIndex = 0;
            _bonusColorTimer = 0f;
            _bonusRainbowHue = 0f;
            _bonusTextRainbowHue = 0f;
        }

        if (gm != null && gm.currentState == GameManager.GameState.UpperST)
        {
            _upperStRainbowHue = 0f;
            _upperStRainbowAlphaTimer = 0f;
            _upperStTextFlashTimer = 0f;
            _upperStTextBrightNow = false;
        }
        else if (gm != null && gm.currentState == GameManager.GameState.Bonus)
        {
            _bonusRainbowHue = 0f;
            _bonusTextRainbowHue = 0f;
        }
        else if (gm != null && gm.currentState == GameManager.GameState.ST)
        {
            _stTextFlashTimer = 0f;
            _stTextBrightNow = false;
        }
        else
        {
            // States other than ST, Bonus and UpperST start with the base color.
            RestoreTextColorIfNeeded();
        }

        if (bgImage != null)
        {
            bgImage.enabled = true;

            // 上位ST/BONUS中は虹色、それ以外はパルス
            bool useUpperSTRainbow = rainbowInUpperST && gm != null && gm.currentState == GameManager.GameState.UpperST;
            bool useBonusRainbow = rainbowInBonus && gm != null && gm.currentState == GameManager.GameState.Bonus;
            // The starting alpha matches the effect about to run. It uses the rainbow alpha for
            // UpperST or Bonus, bgPulseMin when the pulse loop will raise it, or a steady
            // bgPulseMax when there is no pulse.
            var c = bgImage.color;
            if (useUpperSTRainbow)
                c.a = Mathf.Clamp01(upperStRainbowAlpha);
            else if (useBonusRainbow)
                c.a = Mathf.Clamp01(bonusRainbowAlpha);
            else
                c.a = bgPulse ? bgPulseMin : Mathf.Clamp01(bgPulseMax);
            bgImage.color = c;

            SyncStateColor();
        }

        UpdateTickerTextColorByState();

        if (_flowCo != null) StopCoroutine(_flowCo);
        _flowCo = StartCoroutine(Flow2Loop());

        if (_bgPulseCo != null) StopCoroutine(_bgPulseCo);
        // When bgPulse is off or there is no background, the per-frame pulse and rainbow updates
        // do not run.
        _bgPulseCo = (bgPulse && bgImage != null) ? StartCoroutine(BGPulseLoop()) : null;
    }

    void StopTicker()
    {
        // Clearing _running makes any loop still scheduled exit on its next check. Text components
        // are disabled here, while their alpha and the background are left to HardHide.
        _running = false;

        if (_flowCo != null) StopCoroutine(_flowCo);
        if (_bgPulseCo != null) StopCoroutine(_bgPulseCo);
        _flowCo = _bgPulseCo = null;

        if (tickerTMP != null) tickerTMP.enabled = false;
        if (_tmpB != null) _tmpB.enabled = false;
    }

    /// <summary>
    /// Disables both texts and the background and zeroes their alpha. Later recoloring keeps that
    /// alpha at 0.
    /// </summary>
    void HardHide()
    {
        // GameObjectは触らない / ただし絶対に表示されないよう強制
        if (tickerTMP != null) { tickerTMP.enabled = false; SetAlpha(tickerTMP, 0f); }
        if (_tmpB != null) { _tmpB.enabled = false; SetAlpha(_tmpB, 0f); }
        if (bgImage != null)
        {
            bgImage.enabled = false;
            var c = bgImage.color; c.a = 0f; bgImage.color = c;
        }
    }

    void RecalcBounds()
    {
        // Manual mode takes the two offsets as given, and Flow2Loop then skips recalculating them.
        if (useManualOffsets) { _startY = startYOffset; _topOutY = endYOffset; return; }

        float maskH = maskRect.rect.height;
        // Entry margin is the font size plus 6, or 42 without a text component.
        float fs = (tickerTMP != null) ? (tickerTMP.fontSize + 6f) : 42f;

        _startY = -(maskH * 0.5f) - fs;
        // Example: with a mask height of 400, fontSize 36, _pieceH 500 and gap 35, _startY = -200
        // - 42 = -242 and _topOutY = 200 + 250 + 35 = 485.
        _topOutY = (maskH * 0.5f) + (_pieceH * 0.5f) + gap;
    }

    /// <summary>
    /// Moves both pieces up by the same amount each frame and wraps whichever has passed _topOutY,
    /// until _running is cleared.
    /// </summary>
    IEnumerator Flow2Loop()
    {
        while (_running)
        {
            // Recomputed every frame so a resized mask takes effect without a restart. _pieceH is
            // not remeasured here, so a changed text keeps the old height until StartTicker runs
            // again.
            if (!useManualOffsets) RecalcBounds();

            // The unscaled delta keeps the strip scrolling when Time.timeScale is 0.
            float dy = speedPxPerSec * Time.unscaledDeltaTime;

            var a = tickerRect.anchoredPosition;
            var b = _rectB.anchoredPosition;

            a.y += dy;
            b.y += dy;

            // A/Bを交互に再配置（上に出ていったらもう片方の下へ）
            if (a.y >= _topOutY) a.y = b.y - (_pieceH + gap);
            // B's check sees A's new position. Example: with _topOutY 485, A at 486 and B at -49,
            // A moves to -49 - 535 = -584 and B stays put.
            if (b.y >= _topOutY) b.y = a.y - (_pieceH + gap);

            tickerRect.anchoredPosition = a;
            _rectB.anchoredPosition = b;

            // Recoloring every frame lets the flash and rainbow effects run at frame rate.
            UpdateTickerTextColorByState();

            yield return null;
        }
    }

    /// <summary>
    /// Each frame, this picks one of three background modes from the current state: the UpperST
    /// rainbow, the Bonus rainbow, or the alpha pulse with the state color.
    /// </summary>
    IEnumerator BGPulseLoop()
    {
        // The pulse clock advances only in the pulse branch, so time spent in a rainbow state does
        // not move it. It restarts from 0 each time the loop starts.
        float t = 0f;

        while (_running && bgImage != null)
        {
            bool useUpperSTRainbow = rainbowInUpperST && gm != null && gm.currentState == GameManager.GameState.UpperST;
            bool useBonusRainbow = rainbowInBonus && gm != null && gm.currentState == GameManager.GameState.Bonus;

            if (useUpperSTRainbow)
            {
                UpdateUpperSTRainbow();

                // The hue and alpha wave are advanced first, then converted to RGB. The alpha
                // comes from the wave rather than from the previous color.
                Color rainbow = Color.HSVToRGB(_upperStRainbowHue, Mathf.Clamp01(upperStRainbowSaturation), Mathf.Clamp01(upperStRainbowValue));
                rainbow.a = GetUpperSTRainbowAlpha();
                bgImage.color = rainbow;
            }
            else if (useBonusRainbow)
            {
                // 背景は固定アルファの虹色
                UpdateBonusRainbow();

                Color rainbow = Color.HSVToRGB(_bonusRainbowHue, Mathf.Clamp01(bonusRainbowSaturation), Mathf.Clamp01(bonusRainbowValue));
                rainbow.a = Mathf.Clamp01(bonusRainbowAlpha);
                bgImage.color = rainbow;
            }
            else
            {
                t += Time.unscaledDeltaTime;

                float per = Mathf.Max(0.2f, bgPulsePeriod);
                // Example: with a period of 2.4 and t of 0.6, the sine is 1, so w = 1, e = 1 with
                // the default curve, and alpha = bgPulseMax 0.22. At t 1.8 the sine is -1, so w =
                // 0 and alpha = bgPulseMin 0.03. The period has a floor of 0.2.
                float w = (Mathf.Sin((t * Mathf.PI * 2f) / per) + 1f) * 0.5f;

                float e = (bgPulseCurve != null) ? bgPulseCurve.Evaluate(w) : w;
                float a = Mathf.Lerp(bgPulseMin, bgPulseMax, e);

                var c = bgImage.color; c.a = a; bgImage.color = c;

                // The alpha is written first. SyncStateColor then replaces the RGB and keeps that
                // alpha in the CZ and ST cases.
                SyncStateColor();
            }

            yield return null;
        }
    }

    void SetAlpha(TextMeshProUGUI tmp, float a)
    {
        if (tmp == null) return;
        // Only the alpha channel changes, clamped to 0..1, and the tint stays.
        var c = tmp.color; c.a = Mathf.Clamp01(a); tmp.color = c;
    }

    void UpdateBonusColor()
    {
        // poll間隔ごとに呼ばれるので、pollInterval単位で加算
        _bonusColorTimer += pollInterval;

        // Example: with pollInterval 0.15 and a step of 0.18, the first poll leaves the timer at
        // 0.15. The second poll reaches 0.30, advances the index and resets the timer to 0,
        // dropping the overshoot, so the index moves every second poll. The step has a floor of
        // 0.03.
        float step = Mathf.Max(0.03f, bonusColorStep);

        if (_bonusColorTimer >= step)
        {
            _bonusColorTimer = 0f;
            _bonusColorIndex = (_bonusColorIndex + 1) % _bonusColors.Length;
        }
    }

    void UpdateUpperSTRainbow()
    {
        // The hue advances at upperStRainbowSpeed cycles per second, with negative speeds treated
        // as 0. It wraps by dropping its whole part, so 1.3 becomes 0.3.
        _upperStRainbowHue += Time.unscaledDeltaTime * Mathf.Max(0f, upperStRainbowSpeed);
        if (_upperStRainbowHue > 1f)
            _upperStRainbowHue -= Mathf.Floor(_upperStRainbowHue);

        _upperStRainbowAlphaTimer += Time.unscaledDeltaTime * Mathf.Max(0f, upperStRainbowAlphaWaveSpeed);
    }

    /// <summary>
    /// Without the wave, the alpha is the fixed upperStRainbowAlpha. With it, one sine swing
    /// between min and max takes one timer unit, about 0.71 s at speed 1.4.
    /// </summary>
    float GetUpperSTRainbowAlpha()
    {
        if (!upperStRainbowAlphaWave)
            return Mathf.Clamp01(upperStRainbowAlpha);

        float wave = (Mathf.Sin(_upperStRainbowAlphaTimer * Mathf.PI * 2f) + 1f) * 0.5f;
        return Mathf.Lerp(
            Mathf.Clamp01(upperStRainbowAlphaMin),
            Mathf.Clamp01(upperStRainbowAlphaMax),
            wave
        );
    }

    void UpdateBonusRainbow()
    {
        // This is also called from PollLoop during Bonus, as well as from BGPulseLoop.
        _bonusRainbowHue += Time.unscaledDeltaTime * Mathf.Max(0f, bonusRainbowSpeed);
        if (_bonusRainbowHue > 1f) _bonusRainbowHue -= Mathf.Floor(_bonusRainbowHue);
    }

    /// <summary>
    /// ST and UpperST flash, Bonus runs the text rainbow, and every other state, or a missing gm,
    /// gets the base color. Each call advances that state's timer or hue by the frame's unscaled
    /// delta.
    /// </summary>
    void UpdateTickerTextColorByState()
    {
        if (gm == null)
        {
            RestoreTextColorIfNeeded();
            return;
        }

        if (gm.currentState == GameManager.GameState.ST)
        {
            UpdateSTTextFlash();
            return;
        }

        if (gm.currentState == GameManager.GameState.UpperST)
        {
            UpdateUpperSTTextFlash();
            return;
        }

        if (gm.currentState == GameManager.GameState.Bonus)
        {
            UpdateBonusTextRainbow();
            return;
        }

        RestoreTextColorIfNeeded();
    }

    void UpdateSTTextFlash()
    {
        if (!textFlashInST)
        {
            RestoreTextColorIfNeeded();
            return;
        }

        // The period has a 0.1s floor. At the 0.12 default the smooth flash runs at roughly 8Hz,
        // and the hard flash flips every 0.12 s.
        float per = Mathf.Max(0.1f, stTextFlashPeriod);

        // The hard flash flips bright and dark once per period, as the upper ST flash does.
        _stTextFlashTimer += Time.unscaledDeltaTime;
        if (_stTextFlashTimer >= per)
        {
            _stTextFlashTimer = 0f;
            _stTextBrightNow = !_stTextBrightNow;
        }

        Color c;
        if (stTextHardFlash)
        {
            c = _stTextBrightNow ? stTextFlashBright : stTextFlashDark;
        }
        else
        {
            // The smooth flash uses global unscaled time, so it has no per-entry phase.
            float wave = (Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / per) + 1f) * 0.5f;
            c = Color.Lerp(stTextFlashDark, stTextFlashBright, wave);
        }
        ApplyTextColor(c);
    }

    void UpdateBonusTextRainbow()
    {
        if (!bonusTextRainbow)
        {
            RestoreTextColorIfNeeded();
            return;
        }

        // The text hue runs at its own speed, separate from the background hue.
        _bonusTextRainbowHue += Time.unscaledDeltaTime * Mathf.Max(0f, bonusTextRainbowSpeed);
        if (_bonusTextRainbowHue > 1f)
            _bonusTextRainbowHue -= Mathf.Floor(_bonusTextRainbowHue);

        Color c = Color.HSVToRGB(
            _bonusTextRainbowHue,
            Mathf.Clamp01(bonusTextRainbowSaturation),
            Mathf.Clamp01(bonusTextRainbowValue)
        );
        // This alpha is replaced in ApplyTextColor by each text's own alpha.
        c.a = 1f;

        ApplyTextColor(c);
    }

    void UpdateUpperSTTextFlash()
    {
        if (!textFlashInUpperST)
        {
            RestoreTextColorIfNeeded();
            return;
        }

        _upperStTextFlashTimer += Time.unscaledDeltaTime;

        // The floor here is 0.03 s, against 0.1 s for the ST flash. At the 0.08 default, the hard
        // flash changes color every 0.08 s, about 6 bright-dark cycles per second.
        float per = Mathf.Max(0.03f, upperStTextFlashPeriod);

        if (_upperStTextFlashTimer >= per)
        {
            _upperStTextFlashTimer = 0f;
            _upperStTextBrightNow = !_upperStTextBrightNow;
        }

        Color c;
        if (upperStTextHardFlash)
        {
            c = _upperStTextBrightNow ? upperStTextFlashBright : upperStTextFlashDark;
        }
        else
        {
            // The smooth variant runs one sine cycle per period on global unscaled time, apart
            // from the hard-flash timer.
            float wave = (Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / per) + 1f) * 0.5f;
            c = Color.Lerp(upperStTextFlashDark, upperStTextFlashBright, wave);
        }

        ApplyTextColor(c);
    }

    void RestoreTextColorIfNeeded()
    {
        ApplyTextColor(_baseTextColor);
    }

    /// <summary>
    /// Writes the RGB of c to both pieces and keeps each piece's current alpha. Text hidden by
    /// HardHide therefore stays invisible, and the alpha of c is ignored.
    /// </summary>
    void ApplyTextColor(Color c)
    {
        if (tickerTMP != null)
        {
            c.a = tickerTMP.color.a;
            tickerTMP.color = c;
        }

        if (_tmpB != null)
        {
            c.a = _tmpB.color.a;
            _tmpB.color = c;
        }
    }

    float SmoothWave(float speed)
    {
        // Gives a 0..1 sine of global unscaled time at the given number of cycles per second, at
        // least 0.01. Speed 0.65 makes one cycle about every 1.54 s. All callers share this clock,
        // so the phase does not reset on state entry.
        float cyclesPerSec = Mathf.Max(0.01f, speed);
        return (Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * cyclesPerSec) + 1f) * 0.5f;
    }

    Color GetCZSmoothColor(Color baseColor, float alpha)
    {
        // Picks a pair of colors from the lamp color's family and blends them with SmoothWave. The
        // alpha passed in replaces the result's alpha.
        Color a, b;

        // The tests run in order and the first match wins, with near-white tested first.
        if (IsNearlyWhite(baseColor))
        {
            a = new Color(0.75f, 0.92f, 1f, 1f);
            b = Color.white;
        }
        else if (baseColor.b > 0.75f && baseColor.g > 0.35f && baseColor.r < 0.45f)
        {
            a = new Color(0f, 0.85f, 1f, 1f);
            b = new Color(0f, 0.1f, 1f, 1f);
        }
        else if (baseColor.r > 0.75f && baseColor.g > 0.65f && baseColor.b < 0.45f)
        {
            a = new Color(1f, 1f, 0.55f, 1f);
            b = new Color(1f, 0.9f, 0f, 1f);
        }
        else if (baseColor.g > 0.65f && baseColor.r < 0.45f && baseColor.b < 0.55f)
        {
            a = new Color(0.65f, 1f, 0f, 1f);
            b = new Color(0f, 0.65f, 0.1f, 1f);
        }
        else if (baseColor.r > 0.75f && baseColor.g < 0.45f && baseColor.b < 0.45f)
        {
            a = new Color(1f, 0.25f, 0.75f, 1f);
            b = new Color(1f, 0f, 0f, 1f);
        }
        else
        {
            // Example: (0.6, 0.2, 1) fails every test above. With czLightBlend 0.65, the second
            // color is (0.86, 0.72, 1).
            a = baseColor;
            b = Color.Lerp(baseColor, Color.white, Mathf.Clamp01(czLightBlend));
        }

        float wave = SmoothWave(czSmoothColorLoopSpeed);
        Color c = Color.Lerp(a, b, wave);
        c.a = alpha;
        return c;
    }

    bool IsNearlyWhite(Color c)
    {
        // All three channels must exceed 0.85; alpha is not checked.
        return c.r > 0.85f && c.g > 0.85f && c.b > 0.85f;
    }

    Color GetSTSmoothColor(float alpha)
    {
        // Shares the SmoothWave clock with the CZ loop and keeps the alpha it is given.
        float wave = SmoothWave(stSmoothColorLoopSpeed);
        Color c = Color.Lerp(stLoopPurple, stLoopPink, wave);
        c.a = alpha;
        return c;
    }

    void SyncStateColor()
    {
        // CZ, UpperCZ and ST keep the image's current alpha, which the pulse owns. Rainbow UpperST
        // and Bonus set their own alpha. Any other state writes the color back unchanged.
        if (gm == null || bgImage == null) return;

        var now = gm.currentState;
        var c = bgImage.color;
        float alpha = c.a;

        if (now == GameManager.GameState.CZ || now == GameManager.GameState.UpperCZ)
        {
            // Read on every call, so the background follows changes to the lamp color.
            Color cz = gm.GetCurrentCZSideLampColor();

            if (czSmoothColorLoop &&
                (now == GameManager.GameState.CZ ||
                 (now == GameManager.GameState.UpperCZ && czSmoothColorLoopInUpperCZ)))
            {
                c = GetCZSmoothColor(cz, alpha);
            }
            else
            {
                // SideLamp BGの色をそのまま使用。アルファはパルス用の値を保持する
                c.r = cz.r;
                c.g = cz.g;
                c.b = cz.b;
                c.a = alpha;
            }
        }
        else if (now == GameManager.GameState.ST)
        {
            if (stSmoothColorLoop)
            {
                c = GetSTSmoothColor(alpha);
            }
            else
            {
                c.r = stColor.r;
                c.g = stColor.g;
                c.b = stColor.b;
                c.a = alpha;
            }
        }
        else if (now == GameManager.GameState.UpperST)
        {
            if (rainbowInUpperST)
            {
                // Reads the hue without advancing it.
                c = Color.HSVToRGB(
                    _upperStRainbowHue,
                    Mathf.Clamp01(upperStRainbowSaturation),
                    Mathf.Clamp01(upperStRainbowValue)
                );
                c.a = GetUpperSTRainbowAlpha();
            }
            else
            {
                c.r = upperStColor.r;
                c.g = upperStColor.g;
                c.b = upperStColor.b;
                c.a = alpha;
            }
        }
        else if (now == GameManager.GameState.Bonus)
        {
            if (rainbowInBonus)
            {
                c = Color.HSVToRGB(
                    _bonusRainbowHue,
                    Mathf.Clamp01(bonusRainbowSaturation),
                    Mathf.Clamp01(bonusRainbowValue)
                );
                c.a = Mathf.Clamp01(bonusRainbowAlpha);
            }
            else
            {
                // With the rainbow off, Bonus uses stColor.
                c.r = stColor.r; c.g = stColor.g; c.b = stColor.b;
                c.a = alpha;
            }
        }

        bgImage.color = c;
    }
}
