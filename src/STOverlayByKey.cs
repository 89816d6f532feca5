/*
 * Plays a looping sprite flipbook on a UI Image while the GameManager is in the ST state. It picks
 * one of three frame sets by a key (A, B or C), which it reads by reflection from the
 * GameManager's private currentGameKey field. Awake loads and sorts all three sets from Resources
 * once and hides the image. Update then polls every frame: it starts playback on entering ST,
 * restarts from the first frame of the new set when the key changes, and stops when ST ends.
 * PlayByKey and Stop keep co, isShowing and currentPlayingKey in step, so at most one Loop
 * coroutine drives the image.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

public class STOverlayByKey : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private GameManager gm;
    [SerializeField] private Image img;

    [Header("Resources folders")]
    [SerializeField] private string folderA = "Overlay/ST/A";
    [SerializeField] private string folderB = "Overlay/ST/B";
    [SerializeField] private string folderC = "Overlay/ST/C";

    [Header("Playback")]
    [SerializeField][Range(1f, 60f)] private float fps = 12f;

    [Header("Fallback")]
    [SerializeField] private string fallbackKey = "A";

    private Sprite[] framesA;
    private Sprite[] framesB;
    private Sprite[] framesC;

    private Coroutine co;
    private bool isShowing;
    private string currentPlayingKey = "";
    /// <summary>
    /// Stays null when gm was unassigned at Awake or GameManager has no such non-public instance
    /// field; every key then comes from fallbackKey.
    /// </summary>
    private FieldInfo currentGameKeyField;

    private void Awake()
    {
        LoadAllFrames();
        HideImmediate();

        if (gm != null)
        {
            // Resolved only here, so a gm assigned after Awake never gets a field lookup.
            currentGameKeyField = typeof(GameManager).GetField("currentGameKey", BindingFlags.Instance | BindingFlags.NonPublic);
        }
    }

    private void OnDisable()
    {
        Stop();
    }

    private void Update()
    {
        if (gm == null || img == null)
        {
            return;
        }

        // Leaving ST stops playback once; later frames outside ST return without touching the
        // image.
        bool isST = gm.currentState == GameManager.GameState.ST;
        if (!isST)
        {
            if (isShowing)
            {
                Stop();
            }
            return;
        }

        string key = GetCurrentKey();

        // First frame in ST, or a frame after PlayByKey failed and reset isShowing, so playback is
        // retried every frame until frames exist.
        if (!isShowing)
        {
            PlayByKey(key);
            return;
        }

        // ST中にA/B/Cが切り替わったら、即座にキー先頭フレームから再生する。
        if (key != currentPlayingKey)
        {
            // Restarts from frame 0 of the new set, dropping the old loop's position.
            PlayByKey(key);
        }
    }

    private string GetCurrentKey()
    {
        string key = fallbackKey;

        if (currentGameKeyField != null)
        {
            // The as-cast yields null for a non-string field value, which keeps the fallback.
            string value = currentGameKeyField.GetValue(gm) as string;
            if (!string.IsNullOrEmpty(value))
            {
                key = value;
            }
        }

        // For example, a stored value of "D" is replaced with fallbackKey here.
        if (key != "A" && key != "B" && key != "C")
        {
            key = fallbackKey;
        }

        return key;
    }

    private void LoadAllFrames()
    {
        framesA = LoadSpritesFromResources(folderA);
        framesB = LoadSpritesFromResources(folderB);
        framesC = LoadSpritesFromResources(folderC);
    }

    private Sprite[] LoadSpritesFromResources(string folderPath)
    {
        // LoadAll returns every Sprite under the folder. The ordinal name sort below puts
        // "frame10" before "frame2", so names need zero padding to play in numeric order.
        Sprite[] sprites = Resources.LoadAll<Sprite>(folderPath);

        if (sprites == null || sprites.Length == 0)
        {
            Debug.LogWarning($"[STOverlayByKey] Spriteが見つかりません: Resources/{folderPath}");
            // An empty array rather than null; PlayByKey treats zero length the same as an unknown
            // key and hides the image.
            return new Sprite[0];
        }

        // 名前順に再生
        System.Array.Sort(sprites, delegate (Sprite a, Sprite b) { return string.Compare(a.name, b.name, System.StringComparison.Ordinal); });

        Debug.Log($"[STOverlayByKey] Loaded {sprites.Length} frames from Resources/{folderPath}");
        return sprites;
    }

    public void PlayByKey(string key)
    {
        Sprite[] frames = GetFramesByKey(key);
        // Hides and clears the state so Update's not-showing branch calls PlayByKey again on the
        // next frame.
        if (img == null || frames == null || frames.Length == 0)
        {
            HideImmediate();
            isShowing = false;
            currentPlayingKey = "";
            return;
        }

        // Cancels the old loop before starting another; otherwise two coroutines would alternate
        // sprites on the same image.
        if (co != null)
        {
            StopCoroutine(co);
            co = null;
        }

        img.enabled = true;

        // HideImmediate leaves alpha at 0, so it must be set back to 1 or the enabled image stays
        // invisible.
        Color c = img.color;
        c.a = 1f;
        img.color = c;

        img.sprite = frames[0];
        // StartCoroutine runs Loop up to its first yield at once, so frame 0 is set again and held
        // for one full interval before frame 1.
        co = StartCoroutine(Loop(frames));
        isShowing = true;
        currentPlayingKey = key;
        Debug.Log("[STOverlayByKey] Start key=" + key);
    }

    public void Stop()
    {
        if (co != null)
        {
            StopCoroutine(co);
            co = null;
        }

        HideImmediate();
        isShowing = false;
        currentPlayingKey = "";
        Debug.Log("[STOverlayByKey] Stop");
    }

    private Sprite[] GetFramesByKey(string key)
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
                Debug.LogWarning("[STOverlayByKey] 未対応のkeyです: " + key);
                return null;
        }
    }

    private void HideImmediate()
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

    private IEnumerator Loop(Sprite[] frames)
    {
        // fps is read only when a loop starts, so inspector changes apply on the next PlayByKey;
        // at 12 fps each frame lasts 1/12 s, about 0.083 s.
        float safeFps = Mathf.Max(1f, fps);
        // One WaitForSeconds instance is reused for every frame of this loop.
        WaitForSeconds wait = new WaitForSeconds(1f / safeFps);

        int i = 0;
        while (img != null && frames != null && frames.Length > 0)
        {
            img.sprite = frames[i];
            // Wraps the index: with 5 frames it goes 0, 1, 2, 3, 4, 0.
            i = (i + 1) % frames.Length;
            yield return wait;
        }

        // Reached only when img is destroyed; a loop stopped by StopCoroutine never runs this
        // line.
        co = null;
    }
}
