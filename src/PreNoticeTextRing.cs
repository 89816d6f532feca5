/*
 * Spells the text for the current pre-notice rate as a spinning ring of single-character
 * TextMeshPro objects, visible only while GameManager is in Normal or one of the Pre states.
 * BuildText creates the letters under ringRoot whenever the rate text changes. Each frame, Update
 * moves ringRoot onto centerTarget, rotates this object's own transform and re-applies each
 * letter's facing.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class PreNoticeTextRing : MonoBehaviour
{
    [Header("Refs")]
    public GameManager gm;
    public PreNoticeAndSTLampManager preNoticeManager;

    public RectTransform centerTarget;
    public RectTransform ringRoot;
    public TextMeshProUGUI letterPrefab;

    [Header("Ring")]
    public float radius = 120f;
    public float rotateSpeed = 60f;
    public bool clockwise = true;

    [Header("Text")]
    public string textOff = "PRE NOTICE OFF";
    public string text25 = "PRE NOTICE 25%";
    public string text50 = "PRE NOTICE 50%";
    public string text100 = "PRE NOTICE 100%";

    [Header("Style")]
    public bool faceOutward = true;
    public float letterAngleOffset = -90f;
    public bool useUnscaledTime = true;

    private readonly List<TextMeshProUGUI> _letters = new List<TextMeshProUGUI>();
    /// <summary>
    /// Last text built; comparing against it each frame limits rebuilding to actual rate changes.
    /// </summary>
    private string _currentText = "";

    private void Start()
    {
        RefreshTextImmediate();
    }

    private void Update()
    {
        if (gm == null)
        {
            SetAllLettersVisible(false);
            return;
        }

        bool showRing =
            gm.currentState == GameManager.GameState.Normal ||
            gm.currentState == GameManager.GameState.PreFake ||
            gm.currentState == GameManager.GameState.PreCZ ||
            gm.currentState == GameManager.GameState.PreST ||
            gm.currentState == GameManager.GameState.PreBonus;

        if (!showRing)
        {
            SetAllLettersVisible(false);
            return;
        }

        SetAllLettersVisible(true);

        if (centerTarget != null && ringRoot != null)
            ringRoot.position = centerTarget.position;

        string currentText = GetTextByRate();
        if (_currentText != currentText)
            BuildText(currentText);

        // Unscaled time keeps the ring turning while Time.timeScale is 0.
        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        // A positive z rotation turns counterclockwise in Unity, so clockwise uses -1; at the
        // default 60 degrees per second one turn takes 6 s.
        float dir = clockwise ? -1f : 1f;
        transform.Rotate(0f, 0f, rotateSpeed * dir * dt);

        UpdateLetterRotations();
    }

    public void RefreshTextImmediate()
    {
        BuildText(GetTextByRate());
    }

    private string GetTextByRate()
    {
        if (preNoticeManager == null) return text50;

        switch (preNoticeManager.preNoticeRate)
        {
            case PreNoticeAndSTLampManager.PreNoticeRate.Off:
                return textOff;
            case PreNoticeAndSTLampManager.PreNoticeRate.Rate25:
                return text25;
            case PreNoticeAndSTLampManager.PreNoticeRate.Rate50:
                return text50;
            case PreNoticeAndSTLampManager.PreNoticeRate.Rate100:
                return text100;
            default:
                return text50;
        }
    }

    /// <summary>
    /// The cache is updated before the null and empty checks, so text that cannot be built is not
    /// retried every frame.
    /// </summary>
    private void BuildText(string text)
    {
        _currentText = text;
        ClearLetters();

        if (ringRoot == null || letterPrefab == null || string.IsNullOrEmpty(text))
            return;

        int n = text.Length;
        // Every character, spaces included, gets an equal slice, starting on the +X axis and going
        // counterclockwise. The 14 characters of PRE NOTICE 25% sit 360/14, about 25.7 degrees,
        // apart at the given radius.
        float step = 360f / Mathf.Max(1, n);

        for (int i = 0; i < n; i++)
        {
            string ch = text[i].ToString();
            TextMeshProUGUI t = Instantiate(letterPrefab, ringRoot);
            t.text = ch;
            // Activated explicitly so an inactive prefab still yields visible letters.
            t.gameObject.SetActive(true);

            RectTransform rt = t.rectTransform;

            float angle = i * step * Mathf.Deg2Rad;
            Vector2 pos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            rt.anchoredPosition = pos;

            _letters.Add(t);
        }

        UpdateLetterRotations();
    }

    private void UpdateLetterRotations()
    {
        if (_letters.Count == 0) return;

        int n = _letters.Count;
        float step = 360f / Mathf.Max(1, n);

        for (int i = 0; i < n; i++)
        {
            TextMeshProUGUI t = _letters[i];
            if (t == null) continue;

            RectTransform rt = t.rectTransform;
            float angle = i * step;

            // The angle plus the default -90 offset turns each letter's top to point away from the
            // center: at angle 0, on the right, the letter is rotated -90 degrees so its top faces
            // right.
            if (faceOutward)
                rt.localRotation = Quaternion.Euler(0f, 0f, angle + letterAngleOffset);
            else
                rt.localRotation = Quaternion.identity;
        }
    }

    private void SetAllLettersVisible(bool visible)
    {
        for (int i = 0; i < _letters.Count; i++)
        {
            if (_letters[i] != null)
                _letters[i].gameObject.SetActive(visible);
        }
    }

    private void ClearLetters()
    {
        // Destroy takes effect at the end of the frame, but the list is emptied at once so new
        // letters are tracked separately.
        for (int i = 0; i < _letters.Count; i++)
        {
            if (_letters[i] != null)
                Destroy(_letters[i].gameObject);
        }
        _letters.Clear();
    }
}
