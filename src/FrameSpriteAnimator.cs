/*
 * Steps a UI Image through a sprite array at a fixed rate on unscaled time, so it keeps running
 * when the time scale is zero. Enabling restarts from the first frame, and a non-looping run holds
 * its last frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class FrameSpriteAnimator : MonoBehaviour
{
    public Image target;
    [Min(1f)] public float fps = 12f;
    public bool loop = true;
    public Sprite[] frames;

    private int frameIndex;
    private float elapsed;
    private bool playing = true;

    void Reset() => target = GetComponent<Image>();

    void OnEnable()
    {
        frameIndex = 0; elapsed = 0f; playing = true;
        Apply();
    }

    void Update()
    {
        if (!playing || target == null || frames == null || frames.Length == 0) return;

        elapsed += Time.unscaledDeltaTime;
        // Clamping to at least one frame per second caps the frame length at one second, even if
        // code sets fps below the inspector minimum.
        float spf = 1f / Mathf.Max(1f, fps);
        // Catches up after a long frame: at 12 fps, a 0.25 second gap advances three frames.
        while (elapsed >= spf)
        {
            elapsed -= spf;
            frameIndex++;
            if (frameIndex >= frames.Length)
            {
                if (loop) frameIndex = 0; else { frameIndex = frames.Length - 1; playing = false; }
            }
            Apply();
        }
    }

    void Apply()
    {
        if (target != null && frames != null && frames.Length > 0)
            target.sprite = frames[frameIndex];
    }

    // シーンで任意に再生制御したい時用
    public void Play() => playing = true;
    public void Stop() => playing = false;
}
