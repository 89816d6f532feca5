/*
 * Moves a UI element up and down around its starting anchored position using a sine offset. When
 * GameManager reports a ThreeChance role fixed on bet, it keeps targetImage enabled but sets its
 * alpha to zero and can freeze the movement; the next max bet restores the color cached earlier.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIUpDownMove : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;
    [Tooltip("黒く塗りたいImage。空なら自分についているImageを自動取得")]
    public Image targetImage;

    [Header("上下移動")]
    public float moveDistance = 30f;
    public float moveSpeed = 1f;

    [Header("Three Chance Blackout")]
    [Tooltip("三連チャンス目成立時に真っ黒へ塗る")]
    public bool blackOutOnThreeChance = true;
    [Tooltip("三連チャンス目成立中も上下移動を続ける")]
    public bool moveWhileBlackOut = true;

    private RectTransform rectTransform;
    private Vector2 startPos;
    private Color originalColor = Color.white;
    /// <summary>
    /// Set only once a targetImage exists; from then on the cached color is never refreshed.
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

        if (targetImage == null)
        {
            targetImage = GetComponent<Image>();
        }

        CacheOriginalColor();
    }

    void OnEnable()
    {
        CacheOriginalColor();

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
        if (rectTransform == null)
        {
            return;
        }

        // With moveWhileBlackOut off, the element stays where it was when the hold began.
        if (threeChanceBlackHold && !moveWhileBlackOut)
        {
            return;
        }

        // The offset ranges from -moveDistance to +moveDistance, e.g. 30 units above the start
        // when the sine is 1.
        float offsetY = Mathf.Sin(Time.time * moveSpeed) * moveDistance;
        rectTransform.anchoredPosition = startPos + new Vector2(0f, offsetY);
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

    /// <summary>
    /// Only alpha is zeroed, so the RGB stays and the still-enabled image becomes invisible.
    /// </summary>
    private void ForceThreeChanceBlackHold()
    {
        threeChanceBlackHold = true;
        CacheOriginalColor();

        if (targetImage != null)
        {
            targetImage.enabled = true;

            Color c = targetImage.color;
            c.a = 0f;
            targetImage.color = c;
        }
    }

    /// <summary>
    /// Does nothing without an active hold; otherwise restores the cached color, alpha included.
    /// </summary>
    private void ClearThreeChanceBlackHold()
    {
        if (!threeChanceBlackHold)
        {
            return;
        }

        threeChanceBlackHold = false;

        if (targetImage != null)
        {
            targetImage.enabled = true;
            targetImage.color = originalColor;
        }
    }

    /// <summary>
    /// Only the first call that finds a targetImage stores its color; later color changes are not
    /// picked up.
    /// </summary>
    private void CacheOriginalColor()
    {
        if (originalColorCached)
        {
            return;
        }

        if (targetImage != null)
        {
            originalColor = targetImage.color;
            originalColorCached = true;
        }
    }
}
