/*
 * Plays a sprite flipbook on a full-screen Image for a set time, with an optional start sound and
 * looping BGM, and reports through IsBlocking whether the game should be locked meanwhile. Play
 * checks the set, cancels any running playback and starts PlayRoutine with a fresh token; the
 * routine compares that token every frame, so a run ends once StopCurrent or a newer Play has
 * incremented _token. Duration comes from freezeSeconds, not the frame count: frames advance at
 * fps and the last one holds until time is up.
 */
using System.Collections;
using UnityEngine;

public class UpperCZEnterAnimManager : MonoBehaviour
{
    [System.Serializable]
    public class AnimationSet
    {
        [Header("Frames")]
        public Sprite[] frames;

        public bool keepLastFrame = false;

        [Header("Audio")]
        public AudioClip startSe;
        public AudioClip bgm;

        [Header("Editor Auto Load")]
        [Tooltip("例: Assets/UpperCZ/EnterFrames")]
        public string editorFramesFolderPath = "Assets/UpperCZ/EnterFrames";

        [Header("Playback")]
        [Min(1f)]
        public float fps = 12f;
        public bool unscaledTime = true;
        public bool hideWhenFinished = true;

        [Header("Freeze")]
        public bool lockGameDuringAnim = true;
        [Min(0f)]
        public float freezeSeconds = 1.5f;

        [Range(0f, 1f)]
        public float seVolume = 1f;

        [Range(0f, 1f)]
        public float bgmVolume = 1f;

        public bool restartBgm = true;
    }

    [Header("Refs")]
    public UnityEngine.UI.Image fullScreenImage;
    public AudioSource seSource;
    public AudioSource bgmSource;

    [Header("Default Animation")]
    public AnimationSet defaultAnim;

    private Coroutine _playCo;
    private int _token;

    public bool IsBlocking { get; private set; } = false;

    private void Awake()
    {
        if (fullScreenImage != null)
        {
            fullScreenImage.enabled = false;

            // Only alpha is forced to 1, so frames show opaque while the RGB tint set on the Image
            // is kept.
            Color c = fullScreenImage.color;
            c.a = 1f;
            fullScreenImage.color = c;
        }

        IsBlocking = false;
    }

    public void Play()
    {
        Play(defaultAnim);
    }

    public void Play(AnimationSet anim)
    {
        if (anim == null)
        {
            Debug.LogWarning("[UpperCZEnterAnimManager] AnimationSet is null.");
            return;
        }

        if (anim.frames == null || anim.frames.Length == 0)
        {
            Debug.LogWarning("[UpperCZEnterAnimManager] frames is empty.");
            return;
        }

        // Passing false keeps the image enabled, so the new routine takes over the screen without
        // it being hidden in between.
        StopCurrent(false);
        _token++;
        _playCo = StartCoroutine(PlayRoutine(anim, _token));
    }

    public void StopCurrent(bool hide = true)
    {
        _token++;

        if (_playCo != null)
        {
            StopCoroutine(_playCo);
            _playCo = null;
        }

        IsBlocking = false;

        if (hide && fullScreenImage != null)
        {
            fullScreenImage.enabled = false;
        }
    }

    private IEnumerator PlayRoutine(AnimationSet anim, int token)
    {
        if (fullScreenImage == null)
        {
            Debug.LogWarning("[UpperCZEnterAnimManager] fullScreenImage is null.");
            IsBlocking = false;
            yield break;
        }

        IsBlocking = anim.lockGameDuringAnim;

        fullScreenImage.enabled = true;

        if (anim.frames != null && anim.frames.Length > 0 && anim.frames[0] != null)
        {
            fullScreenImage.sprite = anim.frames[0];
        }

        if (anim.startSe != null && seSource != null)
        {
            seSource.PlayOneShot(anim.startSe, anim.seVolume);
        }

        if (anim.bgm != null && bgmSource != null)
        {
            // With restartBgm off, the same clip that is already playing keeps going instead of
            // starting over.
            bool shouldStart = anim.restartBgm || bgmSource.clip != anim.bgm || !bgmSource.isPlaying;

            if (shouldStart)
            {
                bgmSource.clip = anim.bgm;
                bgmSource.volume = anim.bgmVolume;
                bgmSource.loop = true;
                bgmSource.Play();
            }
        }

        // Clamped to at least 1 so the interval stays finite; 12 fps gives an interval of about
        // 0.083 seconds.
        float fps = Mathf.Max(1f, anim.fps);
        float interval = 1f / fps;
        float elapsed = 0f;

        int frameCount = (anim.frames != null) ? anim.frames.Length : 0;

        // A freezeSeconds of 0 skips the loop and jumps straight to the last frame.
        while (elapsed < anim.freezeSeconds)
        {
            if (token != _token) yield break;

            if (frameCount > 0)
            {
                // At 12 fps and 0.3 seconds elapsed, 0.3 / 0.083 is 3.6, giving frame 3; past the
                // end the index is clamped to the last frame.
                int index = Mathf.FloorToInt(elapsed / interval);
                if (index < 0) index = 0;
                if (index >= frameCount) index = frameCount - 1;

                if (anim.frames[index] != null)
                {
                    fullScreenImage.sprite = anim.frames[index];
                }
            }

            // Unscaled time keeps the animation running even when Time.timeScale is 0.
            float dt = anim.unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            elapsed += dt;
            yield return null;
        }

        // Catches a stop or restart that happened during the final yield before it touches the
        // image or IsBlocking.
        if (token != _token) yield break;

        if (frameCount > 0)
        {
            int lastIndex = frameCount - 1;
            if (anim.frames[lastIndex] != null)
            {
                fullScreenImage.sprite = anim.frames[lastIndex];
            }
        }

        IsBlocking = false;
        // Cleared so a later StopCurrent does not try to stop a coroutine that has already
        // finished.
        _playCo = null;

        // keepLastFrame wins over hideWhenFinished, leaving the final frame on screen.
        if (anim.hideWhenFinished && !anim.keepLastFrame)
        {
            fullScreenImage.enabled = false;
        }
    }
}
