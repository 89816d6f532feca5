/*
 * Plays one of three looping sprite animations on a UI Image, chosen by the key "A", "B" or "C".
 * Awake loads each key's sprites from Resources once and hides the image. PlayByKey then restarts
 * a single coroutine that cycles the chosen frames at fps. Stop, or disabling the component, ends
 * the coroutine and hides the image.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class CZOverlayByKey : MonoBehaviour
{
    [Header("Resources folders")]
    [SerializeField]
    string folderA = "Overlay/A";

    [SerializeField]
    string folderB = "Overlay/B";

    [SerializeField]
    string folderC = "Overlay/C";

    [Range(1, 60)]
    [SerializeField]
    float fps = 12f;

    [SerializeField]
    Image img;

    Sprite[] framesA;
    Sprite[] framesB;
    Sprite[] framesC;

    Coroutine co;

    void Awake()
    {
        LoadAllFrames();
        HideImmediate();
    }

    void OnDisable()
    {
        Stop();
    }

    void LoadAllFrames()
    {
        framesA = LoadSpritesFromResources(folderA);
        framesB = LoadSpritesFromResources(folderB);
        framesC = LoadSpritesFromResources(folderC);
    }

    Sprite[] LoadSpritesFromResources(string folderPath)
    {
        Sprite[] loaded = Resources.LoadAll<Sprite>(folderPath);

        if (loaded == null || loaded.Length == 0)
        {
            Debug.LogWarning(
                "Spriteが見つかりません: Resources/" + folderPath
            );

            // An empty array rather than null makes PlayByKey treat a missing folder like an
            // unknown key: it hides the image.
            return new Sprite[0];
        }

        // The ordinal name sort sets playback order. "f10" sorts before "f2", so frame names need
        // zero padding (f02) to play in numeric order.
        System.Array.Sort(
            loaded,
            (a, b) => string.Compare(a.name, b.name, System.StringComparison.Ordinal)
        );

        return loaded;
    }

    public void PlayByKey(string key)
    {
        Sprite[] frames = GetFramesByKey(key);

        if (img == null || frames == null || frames.Length == 0)
        {
            HideImmediate();
            return;
        }

        // Only one coroutine runs at a time, so calling PlayByKey again restarts from the first
        // frame.
        if (co != null)
        {
            StopCoroutine(co);
            co = null;
        }

        img.enabled = true;

        // Alpha is forced back to 1 because HideImmediate sets it to 0.
        Color c = img.color;
        c.a = 1f;
        img.color = c;

        co = StartCoroutine(Loop(frames));
    }

    public void Stop()
    {
        if (co != null)
        {
            StopCoroutine(co);
            co = null;
        }

        HideImmediate();
    }

    Sprite[] GetFramesByKey(string key)
    {
        switch (key)
        {
            case "A":
                return framesA;

            case "B":
                return framesB;

            case "C":
                return framesC;

            default:
                Debug.LogWarning("未対応のkeyです: " + key);
                return null;
        }
    }

    void HideImmediate()
    {
        if (img == null)
        {
            return;
        }

        img.sprite = null;
        img.enabled = false;

        Color c = img.color;
        c.a = 0f;
        img.color = c;
    }

    // ==========================================
    // 全フレームを fps でループ再生
    // ==========================================
    IEnumerator Loop(Sprite[] frames)
    {
        // fps is read once per play, so a change affects only the next PlayByKey. At 12 fps each
        // frame lasts 1/12 ≈ 0.083 s. Mathf.Max keeps the value at least 1 even if set below the
        // inspector range from code.
        float safeFps = Mathf.Max(1f, fps);
        WaitForSeconds frameWait = new WaitForSeconds(1f / safeFps);

        int i = 0;

        while (
            img != null &&
            frames != null &&
            frames.Length > 0
        )
        {
            img.sprite = frames[i];
            // The modulo wraps the index: with 5 frames, index 4 goes back to 0.
            i = (i + 1) % frames.Length;

            yield return frameWait;
        }

        // The frames array never changes inside the loop, so it exits only when img becomes null.
        co = null;
    }
}
