/*
 * Drives a two-layer sub-display, a background and an LCD layer, from a view state and an A/B/C
 * key. Each layer has a sprite Image, a video RawImage and a VideoPlayer. Apply picks the state's
 * LayerSetting pair, ResolveLayer folds keyed overrides and an optional Resources sprite sequence
 * into each setting's resolved fields, and ApplyLayer shows a sprite, a frame sequence or a video
 * that a coroutine prepares. Per-channel integer tokens let later calls abandon pending prepares
 * and sequence loops. Blackouts, timed overlays and a delayed freeze overlay set flags under which
 * Apply only records the state and key, and the recorded state is redrawn when they end.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class SubLCDController : MonoBehaviour
{
    // ----------------------------
    // Enums / Types
    // ----------------------------
    public enum ViewState
    {
        /// <summary>
        /// GetSettings also maps any value it does not list to the NormalOrPre pair.
        /// </summary>
        NormalOrPre = 0,
        PreLast2 = 1,
        CZ = 2,
        ST = 3,
        Bonus = 4,
        UpperST = 5,
        UpperCZ = 6
    }

    public enum RenderMode
    {
        /// <summary>
        /// ResolveLayer turns Video without a clip and SpriteSequence without frames into Sprite,
        /// so ApplyLayer reaches its video path only with a clip.
        /// </summary>
        Sprite = 0,
        Video = 1,
        SpriteSequence = 2
    }

    /// <summary>
    /// One instance per layer per view state. The inspector fields are inputs, and ResolveLayer
    /// rewrites the resolved fields from them on every call.
    /// </summary>
    [System.Serializable]
    public class LayerSetting
    {
        [Header("Mode")]
        public RenderMode mode = RenderMode.Video;

        [Header("Sprite (fallback/when mode=Sprite)")]
        public Sprite sprite;

        [Header("Video (when mode=Video)")]
        public VideoClip video;
        public bool loop = true;
        [Min(0f)] public float startDelay = 0f;

        /// <summary>
        /// Frames are loaded only for the NormalOrPre LCD layer, first from this folder plus "/"
        /// plus the key and then from this folder itself. Any other layer set to SpriteSequence
        /// falls back to Sprite.
        /// </summary>
        [Header("Sprite Sequence (Normal LCD only)")]
        [Tooltip("Resources配下のベースフォルダ。例: SubLCD/NormalLCD")]
        public string sequenceResourcesFolder;
        [Tooltip("この接頭辞で始まるファイルだけ使う。空なら全部")]
        public string sequenceFilePrefix = "";
        /// <summary>
        /// PlayLcdSequenceCoroutine also clamps the rate to at least 1 frame per second.
        /// </summary>
        [Min(1f)] public float sequenceFps = 12f;
        public bool sequenceLoop = true;

        /// <summary>
        /// ResolveLayer uses the first entry whose key equals the current key exactly and whose
        /// asset is set. A keyed video also replaces the loop flag and the start delay.
        /// </summary>
        [Header("Keyed Override (optional)")]
        public List<KeyedSprite> keyedSprites = new List<KeyedSprite>();
        public List<KeyedVideo> keyedVideos = new List<KeyedVideo>();

        /// <summary>
        /// Written by ResolveLayer and read by ApplyLayer. An overlay setting passed in from
        /// outside is resolved into its own fields in the same way.
        /// </summary>
        [System.NonSerialized] public Sprite resolvedSprite;
        [System.NonSerialized] public VideoClip resolvedVideo;
        [System.NonSerialized] public bool resolvedLoop;
        [System.NonSerialized] public float resolvedDelay;
        [System.NonSerialized] public RenderMode resolvedMode;
        [System.NonSerialized] public Sprite[] resolvedSequenceFrames;
        [System.NonSerialized] public float resolvedSequenceFps;
        [System.NonSerialized] public bool resolvedSequenceLoop;
    }

    [System.Serializable]
    public class KeyedSprite
    {
        [Tooltip("A/B/C")]
        public string key = "A";
        public Sprite sprite;
    }

    [System.Serializable]
    public class KeyedVideo
    {
        [Tooltip("A/B/C")]
        public string key = "A";
        public VideoClip clip;
        public bool loop = true;
        [Min(0f)] public float startDelay = 0f;
    }

    // ----------------------------
    // Inspector
    // ----------------------------
    [Header("Defaults")]
    public string defaultKey = "A";

    [Header("Layers (RectTransforms)")]
    public RectTransform bgLayer;
    public RectTransform lcdLayer;

    [Header("BG Renderers")]
    public Image bgImage;
    public RawImage bgVideoRawImage;
    public VideoPlayer bgVideoPlayer;

    [Header("LCD Renderers")]
    public Image lcdImage;
    public RawImage lcdVideoRawImage;
    public VideoPlayer lcdVideoPlayer;

    /// <summary>
    /// Read only by DelayedFreezeOverlayCoroutine, which resolves it without the keyed sequence, so
    /// SpriteSequence mode shows the sprite here.
    /// </summary>
    [Header("Freeze Overlay (optional)")]
    public LayerSetting freezeSTHitBG = new LayerSetting();
    public LayerSetting freezeSTHitLCD = new LayerSetting();

    [Header("NormalOrPre (BG/LCD)")]
    public LayerSetting normalPreBG = new LayerSetting();
    public LayerSetting normalPreLCD = new LayerSetting();

    [Header("PreLast2 (BG/LCD)")]
    public LayerSetting preLast2BG = new LayerSetting();
    public LayerSetting preLast2LCD = new LayerSetting();

    [Header("CZ (BG/LCD)")]
    public LayerSetting czBG = new LayerSetting();
    public LayerSetting czLCD = new LayerSetting();

    [Header("ST (BG/LCD)")]
    public LayerSetting stBG = new LayerSetting();
    public LayerSetting stLCD = new LayerSetting();

    [Header("Bonus (BG/LCD)")]
    public LayerSetting bonusBG = new LayerSetting();
    public LayerSetting bonusLCD = new LayerSetting();

    [Header("UpperST (BG/LCD)")]
    public LayerSetting upperStBG = new LayerSetting();
    public LayerSetting upperStLCD = new LayerSetting();

    [Header("UpperCZ (BG/LCD)")]
    public LayerSetting upperCzBG = new LayerSetting();
    public LayerSetting upperCzLCD = new LayerSetting();

    /// <summary>
    /// Update applies the bob in every state except UpperST and UpperCZ, and never while an LCD
    /// sequence is playing.
    /// </summary>
    [Header("LCD Bob (only NormalOrPre & CZ)")]
    public bool lcdBob = true;
    public float lcdBobAmplitudeY = 8f;
    public float lcdBobSpeed = 1f;

    // ----------------------------
    // Internal state
    // ----------------------------
    private Vector3 _bgBasePos;
    /// <summary>
    /// Captured once in Awake. Update writes both base positions back every frame, so any other
    /// change to these layers' local positions is overwritten.
    /// </summary>
    private Vector3 _lcdBasePos;

    /// <summary>
    /// The last key given to SetKey or Apply. Blackouts and overlays redraw with it when they end.
    /// </summary>
    private string _currentKey = "A";
    private bool wobble = false;

    /// <summary>
    /// Static, so it is shared by every instance and kept for the rest of the run. Folders that
    /// yield no frames are stored as null, so they are not scanned or warned about again.
    /// </summary>
    private static readonly Dictionary<string, Sprite[]> _sequenceCache =
        new Dictionary<string, Sprite[]>();

    /// <summary>
    /// Describes the sequence the LCD is running. ApplyLayer compares the frames by reference, and
    /// the cache hands back the same array for the same folder and prefix.
    /// </summary>
    private Sprite[] _currentLcdSequenceFrames;
    private float _currentLcdSequenceFps;
    private bool _currentLcdSequenceLoop;

    private ViewState _currentViewState = ViewState.NormalOrPre;

    /// <summary>
    /// Set while a delayed blackout or freeze waits. Apply then only records the state and key, so
    /// the video from the previous game keeps playing.
    /// </summary>
    private bool _holdCurrentVideoUntilBlackout = false;

    private Coroutine _overrideCo;
    /// <summary>
    /// Set while a temporary or freeze overlay is on screen, so Apply cannot draw over it.
    /// </summary>
    private bool _overrideActive = false;

    private Coroutine _blackoutCo;
    /// <summary>
    /// Set while a blackout is shown. Apply returns early unless _releaseBlackoutOnNextApply allows
    /// it to lift the blackout.
    /// </summary>
    private bool _subBlackoutActive = false;

    private Coroutine _bgPrepCo;
    private Coroutine _lcdPrepCo;
    /// <summary>
    /// Raised each time a new video is started, a player is stopped, or a blackout begins. A
    /// prepare coroutine holding an older value returns without playing the clip or hiding the
    /// image.
    /// </summary>
    private int _bgToken = 0;
    private int _lcdToken = 0;

    private Coroutine _lcdSequenceCo;
    private bool _lcdSequencePlaying = false;
    /// <summary>
    /// Raised by StopLcdSequence. A running sequence loop compares it before each frame and exits
    /// once it has changed.
    /// </summary>
    private int _lcdSequenceToken = 0;

    /// <summary>
    /// Set only by the until-next-game blackout. The first Apply that passes the hold and overlay
    /// checks clears the blackout and redraws.
    /// </summary>
    private bool _releaseBlackoutOnNextApply = false;

    private void Awake()
    {
        // Only emptiness is checked, so a non-empty default other than A, B or C is kept as it is.
        if (string.IsNullOrEmpty(defaultKey)) defaultKey = "A";
        _currentKey = defaultKey;

        if (bgLayer != null) _bgBasePos = bgLayer.localPosition;
        if (lcdLayer != null) _lcdBasePos = lcdLayer.localPosition;

        // Both players start muted, with looping on and manual play. ApplyLayer sets looping again
        // for each clip.
        SetupVideoPlayer(bgVideoPlayer);
        SetupVideoPlayer(lcdVideoPlayer);

        EnsureRendererEnabled(bgImage, true, -1f);
        EnsureRendererEnabled(lcdImage, true, -1f);
        // The video RawImages start fully transparent and are raised only when a video is shown.
        EnsureRendererEnabled(bgVideoRawImage, true, 0f);
        EnsureRendererEnabled(lcdVideoRawImage, true, 0f);
    }

    private void Update()
    {
        // ★毎フレーム固定（BGはランプみたいに上下に生えて見えるので）
        if (bgLayer != null) bgLayer.localPosition = _bgBasePos;
        // Each frame starts from the base positions, so the bob below is an offset rather than an
        // accumulating drift.
        if (lcdLayer != null) lcdLayer.localPosition = _lcdBasePos;

        // ★足元で振動（演出）
        if (!lcdBob) return;
        if (lcdLayer == null) return;
        if (_currentViewState == ViewState.UpperST || _currentViewState == ViewState.UpperCZ) return;
        if (_lcdSequencePlaying) return;

        // Uses unscaled time, so pausing time does not freeze the bob. With speed 1 and amplitude
        // 8, the offset is +8 at about 1.571 s, 0 at about 3.142 s, and -8 at about 4.712 s.
        float y = Mathf.Sin(Time.unscaledTime * lcdBobSpeed) * lcdBobAmplitudeY;
        lcdLayer.localPosition = _lcdBasePos + new Vector3(0f, y, 0f);
    }
    // ----------------------------
    // Public API
    // ----------------------------
    public void SetKey(GameSession.CharacterKey key)
    {
        // Any enum value other than B or C becomes "A". Nothing is redrawn until the next Apply.
        _currentKey = KeyToString(key);
    }

    public void SetKey(string key)
    {
        if (string.IsNullOrEmpty(key)) key = defaultKey;
        // For example, "D" or an empty string is replaced with defaultKey.
        if (key != "A" && key != "B" && key != "C") key = defaultKey;
        _currentKey = key;
    }

    public void SetWobble(bool on)
    {
        wobble = on;
    }

    /// <summary>
    /// Shares _blackoutCo with the until-next-game blackout and the freeze overlay, so starting one
    /// cancels whichever of them is still pending.
    /// </summary>
    public void PlayBlackoutDelay(float waitSec = 3f, float blackoutSec = 2f)
    {
        if (_blackoutCo != null)
        {
            StopCoroutine(_blackoutCo);
            // A freeze overlay stopped here never clears its own flag, so it is cleared for it.
            _overrideActive = false;
        }

        _holdCurrentVideoUntilBlackout = true; // ★前の動画を保持

        _blackoutCo = StartCoroutine(BlackoutDelayCoroutine(waitSec, blackoutSec));
    }

    private IEnumerator BlackoutDelayCoroutine(float waitSec, float blackoutSec)
    {
        // Real time is used, so timeScale does not stretch the wait.
        yield return new WaitForSecondsRealtime(waitSec);

        // ★ここで保持解除
        _holdCurrentVideoUntilBlackout = false;

        _subBlackoutActive = true;

        // Raising the tokens here and stopping the prepare coroutines below keeps a clip that was
        // still preparing from appearing over the black.
        _bgToken++;
        _lcdToken++;

        StopLcdSequence();

        if (_bgPrepCo != null) { StopCoroutine(_bgPrepCo); _bgPrepCo = null; }
        if (_lcdPrepCo != null) { StopCoroutine(_lcdPrepCo); _lcdPrepCo = null; }

        // The background image becomes opaque black, and both LCD graphics and the background
        // video become transparent. The players are not stopped, so a clip keeps running
        // underneath.
        if (bgImage != null)
        {
            bgImage.enabled = true;
            var cc = bgImage.color;
            cc.r = 0f; cc.g = 0f; cc.b = 0f; cc.a = 1f;
            bgImage.color = cc;
        }

        if (bgVideoRawImage != null)
        {
            bgVideoRawImage.enabled = true;
            bgVideoRawImage.color = new Color(0f, 0f, 0f, 0f);
        }

        if (lcdImage != null)
        {
            lcdImage.enabled = true;
            lcdImage.color = new Color(1f, 1f, 1f, 0f);
        }

        if (lcdVideoRawImage != null)
        {
            lcdVideoRawImage.enabled = true;
            lcdVideoRawImage.color = new Color(1f, 1f, 1f, 0f);
        }

        yield return new WaitForSecondsRealtime(blackoutSec);

        _subBlackoutActive = false;
        // Redraws the last recorded state and key. A clip that kept playing under the black is
        // shown again without a restart, because ApplyLayer keeps a matching clip that is already
        // playing.
        Apply(_currentViewState, _currentKey);
        _blackoutCo = null;
    }

    public void Apply(ViewState viewState, string keyOverride = null)
    {
        // The state and key are stored before the gates below, so the redraw at the end of a hold,
        // overlay or blackout uses the latest request.
        _currentViewState = viewState;

        // A non-empty override replaces the stored key for later calls too. Unlike SetKey, it is
        // not limited to A, B or C.
        string key = string.IsNullOrEmpty(keyOverride) ? _currentKey : keyOverride;
        if (string.IsNullOrEmpty(key)) key = defaultKey;
        _currentKey = key;

        // The gates are checked in order: hold, then overlay, then blackout.
        if (_holdCurrentVideoUntilBlackout)
            return;
        if (_overrideActive)
            return;

        if (_subBlackoutActive)
        {
            // Only the until-next-game blackout sets this flag, so a timed blackout is always left
            // to its own coroutine to end.
            if (_releaseBlackoutOnNextApply)
            {
                _subBlackoutActive = false;
                _releaseBlackoutOnNextApply = false;
            }
            else
            {
                return;
            }
        }

        // Colors are reset only once the layers are redrawn, so a call made during a hold, an
        // overlay or a blackout leaves what the screen shows as it is.
        RestoreAllLayerColors();

        // Resolves and draws the background before the LCD.
        var (bgSetting, lcdSetting) = GetSettings(_currentViewState);

        ResolveLayer(bgSetting, _currentKey, false);
        // Only the NormalOrPre LCD layer may load a Resources frame sequence.
        ResolveLayer(lcdSetting, _currentKey, _currentViewState == ViewState.NormalOrPre && lcdSetting == normalPreLCD);

        ApplyLayer(bgSetting, bgImage, bgVideoRawImage, bgVideoPlayer, true);
        ApplyLayer(lcdSetting, lcdImage, lcdVideoRawImage, lcdVideoPlayer, false);
    }

    // ----------------------------
    // Core
    // ----------------------------
    private (LayerSetting bg, LayerSetting lcd) GetSettings(ViewState s)
    {
        switch (s)
        {
            case ViewState.PreLast2: return (preLast2BG, preLast2LCD);
            case ViewState.CZ: return (czBG, czLCD);
            case ViewState.ST: return (stBG, stLCD);
            case ViewState.Bonus: return (bonusBG, bonusLCD);
            case ViewState.UpperST: return (upperStBG, upperStLCD);
            case ViewState.UpperCZ: return (upperCzBG, upperCzLCD);
            default: return (normalPreBG, normalPreLCD);
        }
    }

    /// <summary>
    /// Undoes the black tint left by the blackouts and the freeze. ApplyLayer then sets each
    /// graphic's alpha.
    /// </summary>
    private void RestoreAllLayerColors()
    {
        if (bgImage != null)
            bgImage.color = new Color(1f, 1f, 1f, 1f);
        if (bgVideoRawImage != null)
            bgVideoRawImage.color = new Color(1f, 1f, 1f, 1f);

        if (lcdImage != null)
            lcdImage.color = new Color(1f, 1f, 1f, 1f);
        if (lcdVideoRawImage != null)
            lcdVideoRawImage.color = new Color(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Returns the sprites in the folder that match the prefix, sorted by name, or null when there
    /// are none.
    /// </summary>
    private Sprite[] LoadSequenceFromResources(string folder, string prefix)
    {
        if (string.IsNullOrEmpty(folder)) return null;

        // The prefix is part of the key, so the same folder with two prefixes is cached twice.
        string cacheKey = folder + "|" + prefix;
        if (_sequenceCache.TryGetValue(cacheKey, out Sprite[] cached))
            return cached;

        Sprite[] all = Resources.LoadAll<Sprite>(folder);
        if (all == null || all.Length == 0)
        {
            Debug.LogWarning("[SubLCD] Sequence not found in Resources folder: " + folder);
            _sequenceCache[cacheKey] = null;
            return null;
        }

        var list = new List<Sprite>();

        for (int i = 0; i < all.Length; i++)
        {
            var s = all[i];
            if (s == null) continue;

            // The comparison is ordinal and case-sensitive. An empty prefix accepts every sprite.
            if (string.IsNullOrEmpty(prefix) || s.name.StartsWith(prefix, System.StringComparison.Ordinal))
                list.Add(s);
        }

        // Ordinal order compares character codes, so "f10" sorts before "f2". Names such as "f01",
        // "f02", "f10" keep frame order.
        list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

        Sprite[] arr = (list.Count > 0) ? list.ToArray() : null;
        _sequenceCache[cacheKey] = arr;

        if (arr == null || arr.Length == 0)
        {
            Debug.LogWarning("[SubLCD] Sequence sprites empty after filter. folder="
                             + folder + " prefix=" + prefix);
        }

        return arr;
    }

    /// <summary>
    /// Fills the resolved fields for one key, then lowers the mode to Sprite when the chosen mode
    /// has nothing to show.
    /// </summary>
    private void ResolveLayer(LayerSetting layer, string key, bool useNormalKeyedSequence)
    {
        // Every resolved field is reset from the inspector values first, so an earlier key's
        // override or frames cannot carry over.
        layer.resolvedMode = layer.mode;
        layer.resolvedSprite = layer.sprite;
        layer.resolvedVideo = layer.video;
        layer.resolvedLoop = layer.loop;
        layer.resolvedDelay = layer.startDelay;
        layer.resolvedSequenceFrames = null;
        layer.resolvedSequenceFps = layer.sequenceFps;
        layer.resolvedSequenceLoop = layer.sequenceLoop;

        if (layer.keyedSprites != null && layer.keyedSprites.Count > 0)
        {
            for (int i = 0; i < layer.keyedSprites.Count; i++)
            {
                var e = layer.keyedSprites[i];
                if (e != null && e.key == key && e.sprite != null)
                {
                    layer.resolvedSprite = e.sprite;
                    break;
                }
            }
        }

        if (layer.keyedVideos != null && layer.keyedVideos.Count > 0)
        {
            for (int i = 0; i < layer.keyedVideos.Count; i++)
            {
                var e = layer.keyedVideos[i];
                // An entry with the right key but no clip is skipped and the search goes on. With
                // entries A and B and key "B", the B clip, loop and delay are used.
                if (e != null && e.key == key && e.clip != null)
                {
                    layer.resolvedVideo = e.clip;
                    layer.resolvedLoop = e.loop;
                    layer.resolvedDelay = e.startDelay;
                    break;
                }
            }
        }

        // Keyed overrides never change the mode. A keyed video is shown only when the mode is
        // Video.
        if (useNormalKeyedSequence && layer.resolvedMode == RenderMode.SpriteSequence)
        {
            string baseFolder = layer.sequenceResourcesFolder;
            if (!string.IsNullOrEmpty(baseFolder))
            {
                // For example, with base "SubLCD/NormalLCD" and key "B", "SubLCD/NormalLCD/B" is
                // tried first and the base folder second.
                string keyedFolder = baseFolder + "/" + key;

                Sprite[] frames = LoadSequenceFromResources(keyedFolder, layer.sequenceFilePrefix);

                if (frames == null || frames.Length == 0)
                {
                    frames = LoadSequenceFromResources(baseFolder, layer.sequenceFilePrefix);
                }

                layer.resolvedSequenceFrames = frames;
            }
        }

        // A Video layer with no clip, or a sequence with no frames, falls back to the resolved
        // sprite.
        if (layer.resolvedMode == RenderMode.Video && layer.resolvedVideo == null)
            layer.resolvedMode = RenderMode.Sprite;

        if (layer.resolvedMode == RenderMode.SpriteSequence)
        {
            if (layer.resolvedSequenceFrames == null || layer.resolvedSequenceFrames.Length == 0)
                layer.resolvedMode = RenderMode.Sprite;
        }
    }

    /// <summary>
    /// Draws one resolved setting onto one layer's three components. isBg chooses which token,
    /// prepare coroutine and sequence state are used.
    /// </summary>
    private void ApplyLayer(LayerSetting layer, Image image, RawImage raw, VideoPlayer vp, bool isBg)
    {
        EnsureRendererEnabled(image, true, -1f);
        EnsureRendererEnabled(raw, true, 0f);

        // Stopping the player here raises the channel's token through StopVideo, so a clip still
        // preparing for this layer is dropped.
        if (layer.resolvedMode == RenderMode.SpriteSequence)
        {
            StopVideo(vp);
            SetAlpha(raw, 0f);

            if (image != null)
                image.color = new Color(1f, 1f, 1f, image.color.a);

            if (!isBg)
            {
                // An unchanged sequence is not restarted, so calling Apply again for the same
                // state keeps the animation running.
                bool sameSeq =
                    _lcdSequencePlaying &&
                    _currentLcdSequenceFrames == layer.resolvedSequenceFrames &&
                    Mathf.Approximately(_currentLcdSequenceFps, layer.resolvedSequenceFps) &&
                    _currentLcdSequenceLoop == layer.resolvedSequenceLoop;

                if (!sameSeq)
                {
                    StartLcdSequence(
                        image,
                        layer.resolvedSequenceFrames,
                        layer.resolvedSequenceFps,
                        layer.resolvedSequenceLoop
                    );
                }
                else
                {
                    SetAlpha(image, 1f);
                }
            }
            else // BG
            {
                if (layer.resolvedSequenceFrames != null &&
                    layer.resolvedSequenceFrames.Length > 0 &&
                    image != null)
                {
                    image.sprite = layer.resolvedSequenceFrames[0];
                    SetAlpha(image, 1f);
                }
                else if (image != null)
                {
                    SetAlpha(image, 1f);
                }
            }

            return;
        }

        // Any other mode must end the LCD sequence first, or its loop would keep replacing the
        // image's sprite.
        if (!isBg)
        {
            StopLcdSequence();
        }

        if (layer.resolvedMode == RenderMode.Sprite)
        {
            StopVideo(vp);
            SetAlpha(raw, 0f);

            if (image != null)
                image.color = new Color(1f, 1f, 1f, image.color.a);

            // Without a resolved sprite, the image keeps whatever sprite it had and is still made
            // opaque.
            if (layer.resolvedSprite != null && image != null)
            {
                image.sprite = layer.resolvedSprite;
                SetAlpha(image, 1f);
            }
            else if (image != null)
            {
                SetAlpha(image, 1f);
            }
            return;
        }

        // Without a player or RawImage, a Video setting is shown as its sprite.
        if (vp == null || raw == null)
        {
            StopVideo(vp);
            SetAlpha(raw, 0f);

            if (image != null)
                image.color = new Color(1f, 1f, 1f, image.color.a);

            if (layer.resolvedSprite != null && image != null)
                image.sprite = layer.resolvedSprite;

            if (image != null) SetAlpha(image, 1f);
            return;
        }

        if (layer.resolvedVideo == null) return;

        // The same clip already playing is only made visible again, not restarted.
        if (vp.clip == layer.resolvedVideo && vp.isPlaying)
        {
            SetAlpha(raw, 1f);
            SetAlpha(image, 0f);
            return;
        }

        if (image != null)
            image.color = new Color(1f, 1f, 1f, image.color.a);

        // The clip is cleared before it is assigned, so even the same clip that has stopped is set
        // up from scratch.
        vp.Stop();
        vp.clip = null;
        vp.clip = layer.resolvedVideo;
        vp.isLooping = layer.resolvedLoop;

        int token;

        // Each new start raises the channel's token and stops the previous prepare, so only the
        // latest clip can play and hide the image.
        if (isBg)
        {
            token = ++_bgToken;
            if (_bgPrepCo != null) StopCoroutine(_bgPrepCo);
            _bgPrepCo = StartCoroutine(
                PrepareAndPlay_NoWhite(
                    vp,
                    raw,
                    image,
                    layer.resolvedDelay,
                    token,
                    true
                )
            );
        }
        else
        {
            token = ++_lcdToken;
            if (_lcdPrepCo != null) StopCoroutine(_lcdPrepCo);
            _lcdPrepCo = StartCoroutine(
                PrepareAndPlay_NoWhite(
                    vp,
                    raw,
                    image,
                    layer.resolvedDelay,
                    token,
                    false
                )
            );
        }
    }

    /// <summary>
    /// Shows the first frame at once, then hands the rest to a coroutine.
    /// </summary>
    private void StartLcdSequence(Image image, Sprite[] frames, float fps, bool loop)
    {
        StopLcdSequence();

        if (image == null || frames == null || frames.Length == 0)
        {
            _lcdSequencePlaying = false;
            _currentLcdSequenceFrames = null;
            return;
        }

        _currentLcdSequenceFrames = frames;
        _currentLcdSequenceFps = fps;
        _currentLcdSequenceLoop = loop;

        image.sprite = frames[0];
        SetAlpha(image, 1f);

        // StartCoroutine runs the coroutine up to its first yield before returning, so
        // _lcdSequencePlaying is already true when this method returns.
        int token = ++_lcdSequenceToken;
        _lcdSequenceCo = StartCoroutine(PlayLcdSequenceCoroutine(image, frames, fps, loop, token));
    }

    /// <summary>
    /// Clearing the playing flag lets Update resume the bob from the next frame.
    /// </summary>
    private void StopLcdSequence()
    {
        _lcdSequenceToken++;

        if (_lcdSequenceCo != null)
        {
            StopCoroutine(_lcdSequenceCo);
            _lcdSequenceCo = null;
        }

        _lcdSequencePlaying = false;
        _currentLcdSequenceFrames = null;
    }

    /// <summary>
    /// Advances one frame per interval in real time. It checks the token before each frame and
    /// exits once StopLcdSequence has raised it.
    /// </summary>
    private IEnumerator PlayLcdSequenceCoroutine(
    Image image,
    Sprite[] frames,
    float fps,
    bool loop,
    int token)
    {
        if (image == null || frames == null || frames.Length == 0)
        {
            _lcdSequencePlaying = false;
            yield break;
        }

        _lcdSequencePlaying = true;
        // At 12 fps each frame lasts about 0.083 s. At 0.5 fps the rate is clamped to 1, so each
        // frame lasts 1 s.
        float wait = 1f / Mathf.Max(1f, fps);

        if (loop)
        {
            while (true)
            {
                for (int i = 0; i < frames.Length; i++)
                {
                    if (token != _lcdSequenceToken)
                    {
                        _lcdSequencePlaying = false;
                        yield break;
                    }

                    // A null frame leaves the previous sprite on screen for that interval.
                    if (frames[i] != null)
                        image.sprite = frames[i];

                    yield return new WaitForSecondsRealtime(wait);
                }
            }
        }
        else
        {
            for (int i = 0; i < frames.Length; i++)
            {
                if (token != _lcdSequenceToken)
                {
                    _lcdSequencePlaying = false;
                    yield break;
                }

                if (frames[i] != null)
                    image.sprite = frames[i];

                yield return new WaitForSecondsRealtime(wait);
            }

            // A sequence that does not loop leaves its last frame shown and gives control back to
            // the bob.
            _lcdSequenceCo = null;
            _lcdSequencePlaying = false;
        }
    }

    /// <summary>
    /// Prepares the player's current clip, waits the start delay and plays it, then hides the kept
    /// image. It gives up quietly on a timeout or when the channel's token changes.
    /// </summary>
    private IEnumerator PrepareAndPlay_NoWhite(
    VideoPlayer vp,
    RawImage raw,
    Image keepImage,
    float startDelay,
    int token,
    bool isBg)
    {
        if (vp == null) yield break;

        // ★ RawImage は表示したままにする
        SetAlpha(raw, 1f);

        if (keepImage != null)
            SetAlpha(keepImage, 1f);

        Debug.Log($"[SubLCD] Prepare start isBg={isBg} clip={(vp.clip != null ? vp.clip.name : "NULL")} token={token}");

        vp.Prepare();

        // Time is added from unscaledDeltaTime once per frame. If the clip is not prepared within
        // 5 s, the layer is left as it is and the clip never plays.
        float timeout = 5f;
        float t = 0f;
        while (vp != null && !vp.isPrepared && t < timeout)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        if (vp == null)
        {
            Debug.LogWarning("[SubLCD] Prepare aborted: vp null");
            yield break;
        }

        if (!vp.isPrepared)
        {
            Debug.LogWarning($"[SubLCD] Prepare timeout isBg={isBg} clip={(vp.clip != null ? vp.clip.name : "NULL")} token={token}");
            yield break;
        }

        Debug.Log($"[SubLCD] Prepare done isBg={isBg} clip={(vp.clip != null ? vp.clip.name : "NULL")} token={token}");

        // The token is checked after the prepare, after the start delay, and again after Play,
        // because any of these waits can outlast a newer request.
        if (isBg)
        {
            if (token != _bgToken) yield break;
        }
        else
        {
            if (token != _lcdToken) yield break;
        }

        if (startDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(startDelay);
            if (isBg)
            {
                if (token != _bgToken) yield break;
            }
            else
            {
                if (token != _lcdToken) yield break;
            }
        }

        vp.Play();
        Debug.Log($"[SubLCD] Play isBg={isBg} clip={(vp.clip != null ? vp.clip.name : "NULL")} token={token}");

        // The image stays opaque for two frames after Play and is hidden only if no newer request
        // has arrived by then.
        yield return null;
        yield return null;

        if (isBg)
        {
            if (token != _bgToken) yield break;
        }
        else
        {
            if (token != _lcdToken) yield break;
        }

        if (keepImage != null)
            SetAlpha(keepImage, 0f);
    }


    /// <summary>
    /// With waitForFirstFrame set, playback starts only once the first frame is ready, and
    /// skipOnDrop lets the player drop frames to keep up with real time.
    /// </summary>
    private void SetupVideoPlayer(VideoPlayer vp)
    {
        if (vp == null) return;
        vp.playOnAwake = false;
        vp.audioOutputMode = VideoAudioOutputMode.None;
        vp.isLooping = true;
        vp.waitForFirstFrame = true;
        vp.skipOnDrop = true;
    }

    /// <summary>
    /// Stops the player and clears its clip. ApplyLayer calls this whenever a layer changes to a
    /// non-video mode.
    /// </summary>
    private void StopVideo(VideoPlayer vp)
    {
        if (vp == null) return;
        vp.Stop();
        vp.clip = null;
        // A prepare still waiting on this player may then no longer play it or hide the image.
        if (vp == bgVideoPlayer) _bgToken++;
        else _lcdToken++;
    }

    /// <summary>
    /// An alpha below zero leaves the current alpha unchanged. Awake uses this to enable the Images
    /// without changing their alpha.
    /// </summary>
    private void EnsureRendererEnabled(Graphic g, bool enabled, float alpha = -1f)
    {
        if (g == null) return;
        g.enabled = enabled;
        if (alpha >= 0f) SetAlpha(g, alpha);
    }

    private void SetAlpha(Graphic g, float a)
    {
        if (g == null) return;
        var c = g.color;
        c.a = Mathf.Clamp01(a);
        g.color = c;
    }

    /// <summary>
    /// RawImage arguments bind to this more specific overload. Both overloads clamp the alpha, so
    /// 1.5 becomes 1.
    /// </summary>
    private void SetAlpha(RawImage g, float a)
    {
        if (g == null) return;
        var c = g.color;
        c.a = Mathf.Clamp01(a);
        g.color = c;
    }

    private string KeyToString(GameSession.CharacterKey k)
    {
        if (k == GameSession.CharacterKey.B) return "B";
        if (k == GameSession.CharacterKey.C) return "C";
        return "A";
    }

    /// <summary>
    /// A new overlay replaces a running one, and its timer starts again from zero.
    /// </summary>
    public void PlayTemporaryOverlay(LayerSetting bgOverride, LayerSetting lcdOverride, float seconds, string keyOverride = null)
    {
        if (_overrideCo != null) StopCoroutine(_overrideCo);
        _overrideCo = StartCoroutine(TemporaryOverlayCoroutine(bgOverride, lcdOverride, seconds, keyOverride));
    }

    /// <summary>
    /// Draws the given settings straight away, without the hold or blackout checks that Apply
    /// makes. A null setting leaves that layer as it is.
    /// </summary>
    private IEnumerator TemporaryOverlayCoroutine(LayerSetting bgOverride, LayerSetting lcdOverride, float seconds, string keyOverride)
    {
        _overrideActive = true;

        string key = string.IsNullOrEmpty(keyOverride) ? _currentKey : keyOverride;
        if (string.IsNullOrEmpty(key)) key = defaultKey;

        if (bgOverride != null)
        {
            ResolveLayer(bgOverride, key, false);
            ApplyLayer(bgOverride, bgImage, bgVideoRawImage, bgVideoPlayer, true);
        }

        if (lcdOverride != null)
        {
            ResolveLayer(lcdOverride, key, false);
            ApplyLayer(lcdOverride, lcdImage, lcdVideoRawImage, lcdVideoPlayer, false);
        }

        yield return new WaitForSecondsRealtime(seconds);

        // Passing the resolved key to Apply makes an overlay's key override become the stored key.
        _overrideActive = false;

        if (!_subBlackoutActive)
            Apply(_currentViewState, key);

        _overrideCo = null;
    }

    /// <summary>
    /// The screen stays black until something calls Apply, not for a fixed time.
    /// </summary>
    public void PlayBlackoutUntilNextGame(float waitSec = 3f)
    {
        if (_blackoutCo != null)
        {
            StopCoroutine(_blackoutCo);
            // A freeze overlay stopped here never clears its own flag, so it is cleared for it.
            _overrideActive = false;
        }

        _holdCurrentVideoUntilBlackout = true; // ★まず前の動画保持

        _blackoutCo = StartCoroutine(BlackoutUntilNextGameCoroutine(waitSec));
    }

    /// <summary>
    /// Unlike the timed blackout, this one also turns the LCD opaque black and does not stop the
    /// prepare coroutines. The raised tokens alone keep them from playing.
    /// </summary>
    private IEnumerator BlackoutUntilNextGameCoroutine(float waitSec)
    {
        // ★前ゲーム動画を保持したまま3秒
        yield return new WaitForSecondsRealtime(waitSec);

        // ★ここで保持解除
        _holdCurrentVideoUntilBlackout = false;

        _subBlackoutActive = true;
        // From here, the next Apply that passes the hold and overlay checks lifts the blackout and
        // redraws.
        _releaseBlackoutOnNextApply = true;
        // As in the timed blackout, this keeps a prepare still waiting from playing and hiding the black.
        _bgToken++;
        _lcdToken++;
        StopLcdSequence();

        if (bgImage != null)
        {
            bgImage.enabled = true;
            var cc = bgImage.color;
            cc.r = 0f; cc.g = 0f; cc.b = 0f; cc.a = 1f;
            bgImage.color = cc;
        }

        if (bgVideoRawImage != null)
        {
            bgVideoRawImage.enabled = true;
            bgVideoRawImage.color = new Color(0f, 0f, 0f, 0f);
        }

        // The sprite is cleared, so the LCD shows a plain black rectangle.
        if (lcdImage != null)
        {
            lcdImage.enabled = true;
            lcdImage.sprite = null;
            lcdImage.color = new Color(0f, 0f, 0f, 1f);
        }

        if (lcdVideoRawImage != null)
        {
            lcdVideoRawImage.enabled = true;
            lcdVideoRawImage.color = new Color(0f, 0f, 0f, 1f);
        }

        _blackoutCo = null;
    }

    /// <summary>
    /// Also stops any running temporary overlay. The overlay flag it left behind is set again and
    /// then cleared by the freeze itself.
    /// </summary>
    public void PlayDelayedFreezeOverlay(float waitSec = 3f, float overlaySec = 2f, string keyOverride = null)
    {
        if (_blackoutCo != null)
        {
            StopCoroutine(_blackoutCo);
            // A blackout stopped here never releases itself, so it is released for it; the
            // freeze's own end redraws the state.
            _subBlackoutActive = false;
            _releaseBlackoutOnNextApply = false;
        }
        if (_overrideCo != null) StopCoroutine(_overrideCo);

        _holdCurrentVideoUntilBlackout = true;

        _blackoutCo = StartCoroutine(
            DelayedFreezeOverlayCoroutine(waitSec, overlaySec, keyOverride)
        );
    }

    /// <summary>
    /// Holds the current video, clears both layers to black, shows the freeze settings for
    /// overlaySec, then redraws the recorded state.
    /// </summary>
    private IEnumerator DelayedFreezeOverlayCoroutine(float waitSec, float overlaySec, string keyOverride)
    {
        yield return new WaitForSecondsRealtime(waitSec);

        // The key is read after the wait, so a SetKey call made during the wait is used.
        string key = string.IsNullOrEmpty(keyOverride) ? _currentKey : keyOverride;
        if (string.IsNullOrEmpty(key)) key = defaultKey;

        _holdCurrentVideoUntilBlackout = false;
        _overrideActive = true;

        StopLcdSequence();

        // The background becomes opaque black with no sprite, and the LCD and both video RawImages
        // become transparent.
        if (bgImage != null)
        {
            bgImage.sprite = null;
            bgImage.color = new Color(0f, 0f, 0f, 1f);
            bgImage.enabled = true;
        }

        if (bgVideoRawImage != null)
        {
            var c = bgVideoRawImage.color;
            c.a = 0f;
            bgVideoRawImage.color = c;
        }

        if (lcdImage != null)
        {
            lcdImage.sprite = null;
            lcdImage.color = new Color(1f, 1f, 1f, 0f);
            lcdImage.enabled = true;
        }

        if (lcdVideoRawImage != null)
        {
            var c = lcdVideoRawImage.color;
            c.a = 0f;
            lcdVideoRawImage.color = c;
        }

        // Waiting one frame lets the cleared layers render once before the freeze settings are
        // drawn.
        yield return null;

        // ResolveLayer is called without the keyed sequence, so a SpriteSequence setting is shown
        // as its sprite.
        if (freezeSTHitBG != null)
        {
            ResolveLayer(freezeSTHitBG, key, false);
            ApplyLayer(freezeSTHitBG, bgImage, bgVideoRawImage, bgVideoPlayer, true);
        }

        if (freezeSTHitLCD != null)
        {
            ResolveLayer(freezeSTHitLCD, key, false);
            ApplyLayer(freezeSTHitLCD, lcdImage, lcdVideoRawImage, lcdVideoPlayer, false);
        }

        yield return new WaitForSecondsRealtime(overlaySec);

        // The overlay flag is cleared before Apply is called, or Apply would return without
        // redrawing.
        _overrideActive = false;

        if (!_subBlackoutActive)
            Apply(_currentViewState, key);

        _blackoutCo = null;
    }
}
