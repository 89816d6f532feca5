/*
 * While the game is in ST state, watches the three reels for a reverse-stop input block and
 * animates an LCD image in response. Update detects the start of a lock and plays stage 1 (sprite
 * frames with a slowdown and colour gradient, then a fade), and if the lock lasts
 * stage2DetectSeconds it plays stage 2 (zoom, rise and fade). Each stage also starts delayed
 * sounds from common lists plus sets matched against the game manager's key and ST game count,
 * both read by reflection. Play stops the running routine and its child before starting another,
 * so co tracks at most one animation.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

public class STReelLockLCDManager : MonoBehaviour
{
    [Header("参照")]
    public GameManager gameManager;
    public Image lockLcdImage;

    [Header("1段階目")]
    public Sprite[] stage1Frames;

    [Header("2段階目")]
    public Sprite[] stage2Frames;

    [Header("SE")]
    public AudioSource audioSource;

    /// <summary>
    /// One delayed one-shot sound; a pitch within 0.01 of zero is played at 1.
    /// </summary>
    [System.Serializable]
    public class LockSE
    {
        public AudioClip clip;
        public float delay;
        [Range(0f, 1f)]
        public float volume = 1f;
        [Range(-3f, 3f)]
        public float pitch = 1f;
    }

    [Header("Common SE")]
    public LockSE[] commonStage1SEs;
    public LockSE[] commonStage2SEs;

    /// <summary>
    /// Extra sounds played on top of the common lists when key equals the game manager's current
    /// key; every matching entry plays, so duplicate keys stack.
    /// </summary>
    [System.Serializable]
    public class KeyedLockSESet
    {
        [Tooltip("A/B/C")]
        public string key = "A";

        [Header("Stage1 Additive")]
        public LockSE[] stage1SEs;

        [Header("Stage2 Additive")]
        public LockSE[] stage2SEs;
    }

    [Header("Keyed Additive SE")]
    public KeyedLockSESet[] keyedSEs;

    /// <summary>
    /// Stage 1 only: plays when both key and game equal the current key and ST game count read from
    /// the game manager.
    /// </summary>
    [System.Serializable]
    public class Stage1GameKeySE
    {
        [Tooltip("A/B/C")]
        public string key = "A";

        [Tooltip("ST残りG")]
        [Range(1, 10)]
        public int game = 10;

        public LockSE[] ses;
    }

    [Header("Stage1 Key × Game SE")]
    public Stage1GameKeySE[] stage1GameKeySEs;

    [Header("1段階目 後半FPS")]
    [Tooltip("この秒数以降、1段階目の画像FPSを下げる")]
    public float stage1SlowStartSeconds = 1.0f;

    [Tooltip("1段階目の後半画像FPS")]
    public float stage1LateFps = 5f;

    [Header("1段階目 色グラデーション")]
    [Tooltip("色変化開始色")]
    public Color stage1StartColor = new Color(0.45f, 0.00f, 1.00f, 1f);

    [Tooltip("色変化終了色")]
    public Color stage1EndColor = new Color(1.00f, 0.15f, 0.75f, 1f);

    [Tooltip("色だけを更新するFPS。画像FPSとは別")]
    public float stage1ColorFps = 8f;

    [Tooltip("紫からピンクへ変化しきる秒数")]
    public float stage1ColorDuration = 1.5f;

    /// <summary>
    /// Frame rates are clamped to at least 1 where used, so 0 or negative values play at 1 fps.
    /// </summary>
    public float stage1Fps = 12f;
    public float stage2Fps = 18f;

    [Header("2段階目 色")]
    public Color stage2Color = Color.white;

    /// <summary>
    /// Lock time, counted from the frame after the lock began, at which stage 2 starts and cuts off
    /// stage 1 if it is still running.
    /// </summary>
    [Header("2段階目 判定")]
    public float stage2DetectSeconds = 3.05f;

    /// <summary>
    /// Stage 2 zoom, rise and fade all run over stage2HoldSeconds; if the sprites run out first the
    /// last one is held.
    /// </summary>
    [Header("2段階目 演出")]
    public float stage2HoldSeconds = 2.0f;
    public float stage2ZoomScale = 1.25f;
    public float stage2MoveUp = 50f;

    /// <summary>
    /// Used by stage 1 only; zero or less hides the image at once.
    /// </summary>
    [Header("フェード")]
    public float fadeOutTime = 0.5f;

    /// <summary>
    /// Main PlayRoutine; while it is non-null ResetLockState leaves the image alone, letting the
    /// animation finish and hide itself.
    /// </summary>
    private Coroutine co;
    // The frames, fade or zoom routine that co waits on; stopping co alone leaves it running.
    private Coroutine subCo;
    /// <summary>
    /// Captured in Awake; every play and reset puts the rect back to these before animating.
    /// </summary>
    private Vector3 originalScale;
    private Vector2 originalAnchoredPosition;

    /// <summary>
    /// Lock edge and one-shot stage 2 flags, cleared whenever the lock ends or the state leaves ST.
    /// </summary>
    private bool wasLocking = false;
    private bool stage2Played = false;
    private float lockTimer = 0f;

    /// <summary>
    /// Falls back to components on the same object; the image is hidden by zero alpha rather than
    /// by disabling it.
    /// </summary>
    private void Awake()
    {
        if (audioSource == null)
            audioSource = GetComponent<AudioSource>();

        if (lockLcdImage == null)
            lockLcdImage = GetComponent<Image>();

        if (lockLcdImage != null)
        {
            originalScale = lockLcdImage.rectTransform.localScale;
            originalAnchoredPosition = lockLcdImage.rectTransform.anchoredPosition;
            HideByAlpha();
        }
    }

    /// <summary>
    /// The frame a lock begins plays stage 1 and returns without counting time; later frames add
    /// deltaTime and fire stage 2 once. Example: at 60 fps with 3.05 s, stage 2 starts about 184
    /// frames after the lock begins.
    /// </summary>
    private void Update()
    {
        if (gameManager == null)
            return;

        // Outside ST the flags are reset every frame, but an animation already playing is allowed
        // to finish.
        if (gameManager.currentState != GameManager.GameState.ST)
        {
            ResetLockState();
            return;
        }

        bool locking = IsAnyReelLocked();

        if (!locking)
        {
            ResetLockState();
            return;
        }

        if (!wasLocking)
        {
            wasLocking = true;
            lockTimer = 0f;
            stage2Played = false;
            PlayStage1();
            return;
        }

        lockTimer += Time.deltaTime;

        if (!stage2Played && lockTimer >= stage2DetectSeconds)
        {
            stage2Played = true;
            PlayStage2();
        }
    }

    /// <summary>
    /// True if any assigned reel has its reverse-stop input blocked; unassigned reels are skipped,
    /// so with none assigned there is never a lock.
    /// </summary>
    private bool IsAnyReelLocked()
    {
        if (gameManager.reel1 != null && gameManager.reel1.IsReverseStopInputBlocked)
            return true;

        if (gameManager.reel2 != null && gameManager.reel2.IsReverseStopInputBlocked)
            return true;

        if (gameManager.reel3 != null && gameManager.reel3.IsReverseStopInputBlocked)
            return true;

        return false;
    }

    /// <summary>
    /// Hides the image only when no routine is running; a running stage hides it itself when it
    /// ends.
    /// </summary>
    private void ResetLockState()
    {
        wasLocking = false;
        lockTimer = 0f;
        stage2Played = false;

        if (co == null)
        {
            ResetTransform();
            HideByAlpha();
        }
    }

    public void PlayStage1()
    {
        Play(1);
    }

    public void PlayStage2()
    {
        Play(2);
    }

    /// <summary>
    /// The previous routine and its child are both stopped so two routines never drive the image
    /// together; delayed sounds already scheduled keep going.
    /// </summary>
    private void Play(int stage)
    {
        if (lockLcdImage == null)
        {
            Debug.LogError("[ST LOCK LCD] lockLcdImage が未設定");
            return;
        }

        if (co != null)
            StopCoroutine(co);
        if (subCo != null)
            StopCoroutine(subCo);

        ResetTransform();
        co = StartCoroutine(PlayRoutine(stage));
    }

    /// <summary>
    /// Stage 2 fades itself out inside its loop; stage 1 runs its frames and then a separate fade.
    /// Both paths end by restoring the transform, hiding the image and clearing co.
    /// </summary>
    private IEnumerator PlayRoutine(int stage)
    {
        Sprite[] frames = stage == 2 ? stage2Frames : stage1Frames;

        if (frames == null || frames.Length == 0)
        {
            Debug.LogError($"[ST LOCK LCD] stage{stage}Frames が空");
            // co is cleared a frame later, once Play has stored it, so that ResetLockState can hide
            // the image again.
            yield return null;
            co = null;
            yield break;
        }

        // First sprite and full-alpha colour are set at once so the image shows on the frame the
        // lock starts.
        lockLcdImage.sprite = frames[0];

        if (stage == 1)
        {
            ApplyStage1Color(0f, 1f);
        }
        else
        {
            ApplyStage2Color(1f);
        }

        ShowByAlpha();
        PlayStageSE(stage);

        if (stage == 2)
        {
            float frameWait = 1f / Mathf.Max(1f, stage2Fps);
            // Storing subCo lets Play stop this child; yielding on it waits until it finishes.
            yield return subCo = StartCoroutine(PlayStage2ForHoldSeconds(frames, frameWait));
        }
        else
        {
            yield return subCo = StartCoroutine(PlayStage1WithIndependentColorFps(frames));

            yield return subCo = StartCoroutine(FadeOut());
        }

        ResetTransform();
        HideByAlpha();
        co = null;
    }

    /// <summary>
    /// Sprite and colour advance on separate timers. Frames step at stage1Fps until
    /// stage1SlowStartSeconds of total time, then at stage1LateFps, and the loop ends once the
    /// index passes the last sprite. Example: 20 sprites, 12 fps, slowdown at 1 s, 5 fps late:
    /// about 12 sprites in the first second, the other 8 at 0.2 s each, roughly 2.6 s in all.
    /// </summary>
    private IEnumerator PlayStage1WithIndependentColorFps(Sprite[] frames)
    {
        float timer = 0f;
        int frameIndex = 0;

        float frameTimer = 0f;
        float colorTimer = 0f;
        float colorStepTimer = 0f;

        float t = 0f;

        lockLcdImage.sprite = frames[0];
        ApplyStage1Color(0f, 1f);

        while (frameIndex < frames.Length)
        {
            timer += Time.deltaTime;
            frameTimer += Time.deltaTime;
            colorStepTimer += Time.deltaTime;

            // 1. 画像FPSを後半で変える
            float currentFrameFps = timer >= stage1SlowStartSeconds
                ? stage1LateFps
                : stage1Fps;

            float framePerWait = 1f / Mathf.Max(1f, currentFrameFps);

            if (frameTimer >= framePerWait)
            {
                // Subtracting keeps the remainder so timing stays even across uneven frames; at
                // most one sprite advances per frame even when behind.
                frameTimer -= framePerWait;
                frameIndex++;

                if (frameIndex >= frames.Length)
                    break;

                lockLcdImage.sprite = frames[frameIndex];
            }

            // 2. 色だけを独立したFPSで更新
            float colorPerWait = 1f / Mathf.Max(1f, stage1ColorFps);

            // Colour progress grows in fixed steps of 1/stage1ColorFps. Example: 8 fps and 1.5 s
            // give steps of 0.125 s, so t rises by about 0.083 per step and reaches 1 after 12
            // steps.
            if (colorStepTimer >= colorPerWait)
{
    colorStepTimer -= colorPerWait;
    colorTimer += colorPerWait;

    t = Mathf.Clamp01(colorTimer / Mathf.Max(0.01f, stage1ColorDuration));
    ApplyStage1Color(t, 1f);
}

            yield return null;
        }

        // Forces the end colour when the sprites finish before the gradient; FadeOut starts from
        // this colour.
        ApplyStage1Color(1f, 1f);
    }

    /// <summary>
    /// Over stage2HoldSeconds, scales the image toward stage2ZoomScale, moves it up by stage2MoveUp
    /// and fades alpha from 1 to 0, all with t = timer / hold. Example: hold 2 s, zoom 1.25: at 1
    /// s, t = 0.5, scale is 1.125 times the original and alpha is 0.5.
    /// </summary>
    private IEnumerator PlayStage2ForHoldSeconds(Sprite[] frames, float frameWait)
    {
        float timer = 0f;
        int frameIndex = 0;
        float frameTimer = 0f;

        RectTransform rt = lockLcdImage.rectTransform;

        Vector3 startScale = originalScale;
        Vector3 targetScale = originalScale * stage2ZoomScale;

        Vector2 startPos = originalAnchoredPosition;
        Vector2 targetPos = originalAnchoredPosition + new Vector2(0f, stage2MoveUp);

        Color c = stage2Color;
        c.a = 1f;
        lockLcdImage.color = c;

        // A hold of zero or less skips the loop, so the division never sees zero.
        while (timer < stage2HoldSeconds)
        {
            timer += Time.deltaTime;
            frameTimer += Time.deltaTime;

            float t = Mathf.Clamp01(timer / stage2HoldSeconds);

            if (frameTimer >= frameWait)
            {
                // Unlike stage 1, the timer resets to zero, and the index clamps to the last
                // sprite, holding it until the hold ends.
                frameTimer = 0f;
                frameIndex++;

                if (frameIndex >= frames.Length)
                    frameIndex = frames.Length - 1;

                lockLcdImage.sprite = frames[frameIndex];
            }

            rt.localScale = Vector3.Lerp(startScale, targetScale, t);
            rt.anchoredPosition = Vector2.Lerp(startPos, targetPos, t);

            c = stage2Color;
            c.a = Mathf.Lerp(1f, 0f, t);
            lockLcdImage.color = c;

            yield return null;
        }

        c = stage2Color;
        c.a = 0f;
        lockLcdImage.color = c;
    }

    /// <summary>
    /// Keeps the current RGB and lowers alpha from 1 to 0 over fadeOutTime, whatever the alpha was
    /// before.
    /// </summary>
    private IEnumerator FadeOut()
    {
        if (fadeOutTime <= 0f)
        {
            HideByAlpha();
            yield break;
        }

        float timer = 0f;
        Color startColor = lockLcdImage.color;
        Color c = startColor;

        while (timer < fadeOutTime)
        {
            timer += Time.deltaTime;
            c = startColor;
            c.a = Mathf.Lerp(1f, 0f, timer / fadeOutTime);
            lockLcdImage.color = c;
            yield return null;
        }

        c = startColor;
        c.a = 0f;
        lockLcdImage.color = c;
    }

    /// <summary>
    /// Stage 1 plays the common list, every keyed set whose key matches, and every key-and-game set
    /// matching both; stage 2 plays the common and keyed stage 2 lists. Key and game are read once
    /// per call.
    /// </summary>
    private void PlayStageSE(int stage)
    {
        if (audioSource == null)
            return;

        string key = GetCurrentKey();
        int stGame = GetCurrentSTGame();

        if (stage == 1)
        {
            PlaySEList(commonStage1SEs);

            if (keyedSEs != null)
            {
                for (int i = 0; i < keyedSEs.Length; i++)
                {
                    KeyedLockSESet set = keyedSEs[i];

                    if (set == null)
                        continue;

                    // Exact, case-sensitive match against the key read from the game manager.
                    if (set.key != key)
                        continue;

                    PlaySEList(set.stage1SEs);
                }
            }

            if (stage1GameKeySEs != null)
            {
                for (int i = 0; i < stage1GameKeySEs.Length; i++)
                {
                    Stage1GameKeySE set = stage1GameKeySEs[i];

                    if (set == null)
                        continue;

                    if (set.key != key)
                        continue;

                    if (set.game != stGame)
                        continue;

                    PlaySEList(set.ses);
                }
            }
        }
        else
        {
            PlaySEList(commonStage2SEs);

            if (keyedSEs != null)
            {
                for (int i = 0; i < keyedSEs.Length; i++)
                {
                    KeyedLockSESet set = keyedSEs[i];

                    if (set == null)
                        continue;

                    if (set.key != key)
                        continue;

                    PlaySEList(set.stage2SEs);
                }
            }
        }
    }

    private void PlaySEList(LockSE[] list)
    {
        if (list == null || audioSource == null)
            return;

        for (int i = 0; i < list.Length; i++)
        {
            LockSE se = list[i];

            if (se == null)
                continue;

            if (se.clip == null)
                continue;

            StartCoroutine(PlaySEDelayed(se));
        }
    }

    /// <summary>
    /// Each sound waits in its own coroutine, so a Play restart does not cancel sounds already
    /// scheduled.
    /// </summary>
    private IEnumerator PlaySEDelayed(LockSE se)
    {
        if (se.delay > 0f)
            yield return new WaitForSeconds(se.delay);

        if (audioSource == null || se == null || se.clip == null)
            yield break;

        float oldPitch = audioSource.pitch;

        // Magnitudes below 0.01 become 1; the source's own pitch is put back right after the call.
        float finalPitch = Mathf.Abs(se.pitch) < 0.01f ? 1f : se.pitch;
        audioSource.pitch = finalPitch;
        audioSource.PlayOneShot(se.clip, se.volume);

        audioSource.pitch = oldPitch;
    }

    /// <summary>
    /// Reads the game manager's non-public currentGameKey field by reflection on each call; a
    /// missing field or null value gives "A", otherwise its ToString text.
    /// </summary>
    private string GetCurrentKey()
    {
        if (gameManager == null)
            return "A";

        FieldInfo field = gameManager.GetType().GetField(
            "currentGameKey",
            BindingFlags.Instance | BindingFlags.NonPublic
        );

        if (field == null)
            return "A";

        object value = field.GetValue(gameManager);

        if (value == null)
            return "A";

        return value.ToString();
    }

    /// <summary>
    /// Same reflection lookup for the non-public stGame field; a missing field or null gives 10,
    /// the default game of Stage1GameKeySE.
    /// </summary>
    private int GetCurrentSTGame()
    {
        if (gameManager == null)
            return 10;

        FieldInfo field = gameManager.GetType().GetField(
            "stGame",
            BindingFlags.Instance | BindingFlags.NonPublic
        );

        if (field == null)
            return 10;

        object value = field.GetValue(gameManager);

        if (value == null)
            return 10;

        // The unboxing cast requires the field to hold an int.
        return (int)value;
    }

    private void ResetTransform()
    {
        if (lockLcdImage == null)
            return;

        lockLcdImage.rectTransform.localScale = originalScale;
        lockLcdImage.rectTransform.anchoredPosition = originalAnchoredPosition;
    }

    /// <summary>
    /// t is clamped to 0–1 along the start-to-end gradient, and alpha replaces the gradient
    /// colour's alpha.
    /// </summary>
    private void ApplyStage1Color(float t, float alpha)
    {
        if (lockLcdImage == null)
            return;

        Color c = Color.Lerp(stage1StartColor, stage1EndColor, Mathf.Clamp01(t));
        c.a = alpha;
        lockLcdImage.color = c;
    }

    private void ApplyStage2Color(float alpha)
    {
        if (lockLcdImage == null)
            return;

        Color c = stage2Color;
        c.a = alpha;
        lockLcdImage.color = c;
    }

    /// <summary>
    /// Changes alpha only, keeping whatever RGB the image has.
    /// </summary>
    private void ShowByAlpha()
    {
        if (lockLcdImage == null)
            return;

        Color c = lockLcdImage.color;
        c.a = 1f;
        lockLcdImage.color = c;
    }

    private void HideByAlpha()
    {
        if (lockLcdImage == null)
            return;

        Color c = lockLcdImage.color;
        c.a = 0f;
        lockLcdImage.color = c;
    }
}
