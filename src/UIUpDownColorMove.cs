/*
 * Moves a UI element up and down around its starting anchored position and cycles the color of its
 * Graphic and TMP_Text between colorA and colorB every frame. When GameManager reports a
 * ThreeChance role fixed on bet, a hold paints both black every frame and can freeze the movement;
 * the next max bet lifts the hold and restores the colors cached on first use.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIUpDownColorMove : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;

    [Header("上下移動")]
    public float moveDistance = 30f;
    public float moveSpeed = 1f;

    [Header("色変化")]
    public Color colorA = Color.white;
    public Color colorB = Color.cyan;
    public float colorSpeed = 0.5f;

    [Header("Three Chance Blackout")]
    [Tooltip("三連チャンス目成立時に真っ黒へ塗る")]
    public bool blackOutOnThreeChance = true;
    [Tooltip("三連チャンス目成立中も上下移動を続ける")]
    public bool moveWhileBlackOut = true;

    private RectTransform rectTransform;
    /// <summary>
    /// Captured once in Awake; each frame's position is an absolute offset from it, so the motion
    /// never drifts.
    /// </summary>
    private Vector2 startPos;

    private Graphic uiGraphic;
    private TMP_Text tmpText;

    private Color originalGraphicColor = Color.white;
    private Color originalTextColor = Color.white;
    /// <summary>
    /// Once true the cache is never refreshed, so every hold restores the colors read the first
    /// time.
    /// </summary>
    private bool originalColorCached = false;

    private bool threeChanceBlackHold = false;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();

        if (rectTransform != null)
        {
            startPos = rectTransform.anchoredPosition;
        }

        uiGraphic = GetComponent<Graphic>();
        tmpText = GetComponent<TMP_Text>();

        CacheOriginalColors();
    }

    void OnEnable()
    {
        CacheOriginalColors();

        if (gameManager != null)
        {
            gameManager.OnRoleFixedOnBet += HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted += HandleMaxBetExecuted;
        }
    }

    void OnDisable()
    {
        if (gameManager != null)
        {
            gameManager.OnRoleFixedOnBet -= HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted -= HandleMaxBetExecuted;
        }
    }

    void Update()
    {
        if (rectTransform != null)
        {
            // With moveWhileBlackOut off, the element stays wherever it was when the hold began.
            if (!threeChanceBlackHold || moveWhileBlackOut)
            {
                float offsetY = Mathf.Sin(Time.time * moveSpeed) * moveDistance;
                rectTransform.anchoredPosition = startPos + new Vector2(0, offsetY);
            }
        }

        // Black is reapplied each frame, replacing the color cycle for as long as the hold lasts.
        if (threeChanceBlackHold)
        {
            ApplyBlack();
            return;
        }

        // Maps the sine into 0..1; at colorSpeed 0.5 one A-to-B-to-A cycle lasts about 12.6
        // seconds.
        float t = (Mathf.Sin(Time.time * colorSpeed) + 1f) / 2f;
        Color newColor = Color.Lerp(colorA, colorB, t);

        if (uiGraphic != null)
        {
            uiGraphic.color = newColor;
        }

        if (tmpText != null)
        {
            tmpText.color = newColor;
        }
    }

    private void HandleRoleFixedOnBet(Role role, GameManager.GameState state)
    {
        if (!blackOutOnThreeChance)
        {
            return;
        }

        if (role != Role.ThreeChance)
        {
            return;
        }

        ForceThreeChanceBlackHold();
    }

    private void HandleMaxBetExecuted(GameManager.GameState state)
    {
        ClearThreeChanceBlackHold();
    }

    private void ForceThreeChanceBlackHold()
    {
        threeChanceBlackHold = true;
        CacheOriginalColors();
        ApplyBlack();
    }

    /// <summary>
    /// The cached colors are written back, but the next Update resumes the cycle and overwrites
    /// them.
    /// </summary>
    private void ClearThreeChanceBlackHold()
    {
        if (!threeChanceBlackHold)
        {
            return;
        }

        threeChanceBlackHold = false;

        if (uiGraphic != null)
        {
            uiGraphic.color = originalGraphicColor;
        }

        if (tmpText != null)
        {
            tmpText.color = originalTextColor;
        }
    }

    /// <summary>
    /// Also re-enables both components, so a hidden element shows as black.
    /// </summary>
    private void ApplyBlack()
    {
        if (uiGraphic != null)
        {
            uiGraphic.enabled = true;
            uiGraphic.color = Color.black;
        }

        if (tmpText != null)
        {
            tmpText.enabled = true;
            tmpText.color = Color.black;
        }
    }

    /// <summary>
    /// On a TextMeshPro object both fields can refer to the same component, since TMP_Text derives
    /// from Graphic.
    /// </summary>
    private void CacheOriginalColors()
    {
        if (originalColorCached)
        {
            return;
        }

        if (uiGraphic != null)
        {
            originalGraphicColor = uiGraphic.color;
        }

        if (tmpText != null)
        {
            originalTextColor = tmpText.color;
        }

        originalColorCached = true;
    }
}
