/*
 * Runs an ST lamp that GameManager switches on and off, colored by a stock count read from
 * GameManager and optionally backed by a larger glow image. While the lamp is on, Update
 * recomputes a pulsing color each frame. A rainbow flash request runs a coroutine that takes over
 * the lamp, and Update stays out until that coroutine clears _flashCo. Any on or off signal
 * cancels a pending or running flash. The glow image's original scale is cached once, so enlarging
 * it never compounds.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class STLampManager : MonoBehaviour
{
    [Header("Refs")]
    public GameManager gm;

    [Header("Lamp Image")]
    public Image stLampImage;

    [Tooltip("発光感を強くしたい場合、同じSpriteのImageを後ろに置いてここへ入れる。未設定でも動く")]
    public Image glowImage;

    [Header("Colors")]
    public Color offColor = new Color(1f, 1f, 1f, 0f);
    public Color onColor = new Color(1f, 1f, 1f, 1f);

    [Header("Stock Colors")]
    [Tooltip("ストック0個：白")]
    public Color stock0White = new Color(1f, 1f, 1f, 1f);

    [Tooltip("ストック0個：極薄ピンク")]
    public Color stock0PalePink = new Color(1f, 0.88f, 0.96f, 1f);

    [Tooltip("ストック1個：青")]
    public Color stock1Blue = new Color(0f, 0.45f, 1f, 1f);

    [Tooltip("ストック2個：黄")]
    public Color stock2Yellow = new Color(1f, 0.9f, 0f, 1f);

    [Tooltip("ストック3個：緑")]
    public Color stock3Green = new Color(0f, 0.9f, 0.15f, 1f);

    [Tooltip("ストック4個：赤")]
    public Color stock4Red = new Color(1f, 0f, 0.05f, 1f);

    [Header("Smooth Glow")]
    [Tooltip("点灯中のぬるぬる発光")]
    public bool smoothGlowWhileOn = true;

    [Tooltip("点灯中の発光速度")]
    public float glowSpeed = 1.2f;

    [Range(0f, 1f)]
    [Tooltip("白く光る強さ")]
    public float glowWhiteBlend = 0.55f;

    [Range(0f, 1f)]
    [Tooltip("メイン画像側の発光ゆらぎ量")]
    public float mainGlowPower = 0.65f;

    [Header("Glow Image Settings")]
    public bool useGlowImage = true;

    [Tooltip("Glow Imageを少し大きくして発光感を出す")]
    public float glowScale = 1.25f;

    [Range(0f, 1f)]
    public float glowAlphaMin = 0.20f;

    [Range(0f, 1f)]
    public float glowAlphaMax = 0.75f;

    [Header("Rainbow Settings")]
    [Tooltip("5個以上の虹ローテ速度")]
    public float rainbowLoopSpeed = 0.75f;

    [Range(0f, 1f)]
    public float rainbowSaturation = 1f;

    [Range(0f, 1f)]
    public float rainbowValue = 1f;

    [Header("Flash Settings")]
    [Min(1)] public int rainbowFlashCount = 40;
    [Min(0.001f)] public float flashInterval = 0.01f;

    [Tooltip("フリーズ開始、またはST突入から虹フラッシュまでのディレイ")]
    [Min(0f)]
    public float upperNoticeFlashDelay = 0.15f;

    [Tooltip("フラッシュ後、ストック色のぬるぬる発光に戻す")]
    public bool restoreStockColorAfterFlash = true;

    /// <summary>
    /// Non-null while a delayed or running rainbow flash owns the lamp.
    /// </summary>
    private Coroutine _flashCo;
    private bool _isOn;
    /// <summary>
    /// Scale the glow image had before this component first enlarged it; _cachedGlowScale freezes
    /// it after the first read.
    /// </summary>
    private Vector3 _glowBaseScale = Vector3.one;
    private bool _cachedGlowScale;

    private void OnEnable()
    {
        if (gm != null)
        {
            gm.OnSTLampSignal += HandleSTLampSignal;
            gm.OnSTLampRainbowFlashRequested += HandleSTLampRainbowFlashRequested;
        }
    }

    private void OnDisable()
    {
        if (gm != null)
        {
            gm.OnSTLampSignal -= HandleSTLampSignal;
            gm.OnSTLampRainbowFlashRequested -= HandleSTLampRainbowFlashRequested;
        }

        // Deactivating the object stops the flash, so Update takes the lamp back once it is active again.
        _flashCo = null;
    }

    private void Start()
    {
        CacheGlowBaseScale();
        SetOff();
    }

    private void Update()
    {
        if (!_isOn)
            return;

        // 虹フラッシュ中は Update 上書きしない。
        // coroutine 終了後に UpdateStockGlow へ戻す。
        if (_flashCo != null)
            return;

        UpdateStockGlow();
    }

    private void HandleSTLampSignal(bool on)
    {
        // 状態変化時点で、残っている虹ディレイ/演出を無効化
        if (_flashCo != null)
        {
            StopCoroutine(_flashCo);
            _flashCo = null;
        }

        _isOn = on;

        if (on)
        {
            CacheGlowBaseScale();
            // Painting immediately shows the stock color in the same frame the signal arrives,
            // before the next Update.
            UpdateStockGlow();
        }
        else
        {
            SetOff();
        }
    }

    private void HandleSTLampRainbowFlashRequested()
    {
        // Requests while the lamp is off are dropped, not queued.
        if (!_isOn) return;

        if (_flashCo != null)
        {
            StopCoroutine(_flashCo);
            _flashCo = null;
        }

        _flashCo = StartCoroutine(CoDelayedRainbowFlash());
    }

    private IEnumerator CoDelayedRainbowFlash()
    {
        // フリーズ開始時だけ、数値目視を邪魔しないよう少し待つ。
        // STチェリー前の虹フラッシュは待たず、従来通りすぐ発火する。
        if (gm != null &&
            gm.currentState == GameManager.GameState.UpperST &&
            upperNoticeFlashDelay > 0f)
        {
            yield return new WaitForSeconds(upperNoticeFlashDelay);
        }

        yield return CoRainbowFlash();
        // With the handle cleared, Update resumes the stock glow from the next frame.
        _flashCo = null;

        if (_isOn && restoreStockColorAfterFlash)
        {
            UpdateStockGlow();
        }
        else if (!_isOn)
        {
            SetOff();
        }
    }

    private IEnumerator CoRainbowFlash()
    {
        if (stLampImage == null)
            yield break;

        // With the default 40 steps at 0.01 s, the flash lasts at least 0.4 s of scaled time. Each
        // step advances the hue by 0.12 on top of the time term, wrapping through the spectrum
        // every few steps.
        for (int i = 0; i < rainbowFlashCount; i++)
        {
            Color c = GetRainbowColor(Time.unscaledTime * 4f + i * 0.12f);
            c.a = onColor.a;
            stLampImage.color = c;

            if (useGlowImage && glowImage != null)
            {
                glowImage.enabled = true;
                glowImage.rectTransform.localScale = _glowBaseScale * glowScale;

                Color g = Color.Lerp(c, Color.white, 0.45f);
                g.a = glowAlphaMax;
                glowImage.color = g;
            }

            yield return new WaitForSeconds(flashInterval);
        }
    }

    private void UpdateStockGlow()
    {
        if (stLampImage == null)
            return;

        int stock = 0;

        if (gm != null)
            stock = gm.GetSTLampStockCount();

        float glow01 = 0f;

        if (smoothGlowWhileOn)
        {
            // glow01 follows a sine mapped from [-1, 1] to [0, 1]; at glowSpeed 1.2 one full pulse
            // takes about 0.83 s. With smoothGlowWhileOn false, glow01 stays 0, so only the base
            // colors show.
            float wave = Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * Mathf.Max(0.01f, glowSpeed));
            glow01 = (wave + 1f) * 0.5f;
        }

        Color baseColor;

        // Zero stock pulses between white and pale pink and skips the brightening below; any
        // positive stock uses GetColorByStock.
        if (stock <= 0)
        {
            baseColor = Color.Lerp(stock0White, stock0PalePink, glow01);
        }
        else
        {
            baseColor = GetColorByStock(stock);
        }

        Color main;

        if (stock <= 0)
        {
            main = baseColor;
        }
        else
        {
            // For stock 1, blue (0, 0.45, 1) with glowWhiteBlend 0.55 gives brightBase (0.55,
            // 0.7525, 1); at glow01 1 and mainGlowPower 0.65 the lamp reaches about (0.36, 0.65,
            // 1).
            Color brightBase = Color.Lerp(baseColor, Color.white, glowWhiteBlend);
            main = Color.Lerp(baseColor, brightBase, glow01 * mainGlowPower);
        }

        main.a = onColor.a;
        stLampImage.color = main;

        if (useGlowImage && glowImage != null)
        {
            // Called here as well, so a glow image whose scale was not cached at Start is read
            // once before its first enlargement.
            CacheGlowBaseScale();
            glowImage.enabled = true;
            glowImage.rectTransform.localScale = _glowBaseScale * glowScale;

            Color g;

            if (stock <= 0)
            {
                g = Color.Lerp(stock0White, stock0PalePink, glow01);
                g = Color.Lerp(g, Color.white, 0.25f);
            }
            else
            {
                g = Color.Lerp(baseColor, Color.white, 0.65f);
            }

            // The glow's alpha pulses in the same phase as the main lamp, from glowAlphaMin at the
            // trough to glowAlphaMax at the peak.
            g.a = Mathf.Lerp(glowAlphaMin, glowAlphaMax, glow01);
            glowImage.color = g;
        }
    }

    private Color GetColorByStock(int stock)
    {
        // Here it is only called with a stock of 1 or more. A stock of 5 and above cycles through
        // hues, one full cycle every 1/0.75, about 1.33 s, at the default rainbowLoopSpeed.
        if (stock <= 1) return stock1Blue;
        if (stock == 2) return stock2Yellow;
        if (stock == 3) return stock3Green;
        if (stock == 4) return stock4Red;

        return GetRainbowColor(Time.unscaledTime * rainbowLoopSpeed);
    }

    private Color GetRainbowColor(float hueSource)
    {
        // Repeat wraps any hue source into [0, 1), so steadily growing time values loop around the
        // color wheel.
        Color c = Color.HSVToRGB(Mathf.Repeat(hueSource, 1f), Mathf.Clamp01(rainbowSaturation), Mathf.Clamp01(rainbowValue));
        c.a = onColor.a;
        return c;
    }

    private void CacheGlowBaseScale()
    {
        if (_cachedGlowScale)
            return;

        if (glowImage != null)
        {
            _glowBaseScale = glowImage.rectTransform.localScale;
            _cachedGlowScale = true;
        }
    }

    private void SetOff()
    {
        // SetOff also clears _isOn, so Update stops repainting until the next on signal.
        _isOn = false;

        if (stLampImage != null)
            stLampImage.color = offColor;

        if (glowImage != null)
        {
            glowImage.color = offColor;
            glowImage.enabled = false;
        }
    }
}
