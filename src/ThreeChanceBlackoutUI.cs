/*
 * Builds a black child Image under targetRect on demand, shows it when GameManager reports
 * ThreeChance fixed on a bet, and hides it on the next max-bet event. The handlers are subscribed
 * in OnEnable and removed in OnDisable, so gameManager must be set before the component is
 * enabled. While blackHold is set, Update keeps the cover stretched over the target and last among
 * its siblings. The cover is created once and reused; ShowCover and HideCover just toggle it.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ThreeChance固定時に黒板を黒一色にして消し込むUI
/// 次のベット開始時に元の黒板表示へ戻す
/// </summary>
public class ThreeChanceBlackoutUI : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;

    [Tooltip("黒く覆いたい範囲。空なら自分のRectTransform")]
    public RectTransform targetRect;

    [Header("Options")]
    public bool blackOutOnThreeChance = true;
    public bool restoreOnNextBet = true;

    [Tooltip("黒板を最前面に出し続ける")]
    public bool keepOnTop = true;

    [Header("Black Cover")]
    [Range(0f, 1f)]
    public float blackAlpha = 1f;

    private GameObject coverObject;
    private Image coverImage;
    private RectTransform coverRect;

    private bool blackHold = false;

    private void Awake()
    {
        if (targetRect == null)
        {
            targetRect = GetComponent<RectTransform>();
        }

        CreateCoverIfNeeded();
        HideCover();
    }

    private void OnEnable()
    {
        if (targetRect == null)
        {
            targetRect = GetComponent<RectTransform>();
        }

        CreateCoverIfNeeded();

        if (gameManager != null)
        {
            gameManager.OnRoleFixedOnBet += HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted += HandleMaxBetExecuted;
        }
    }

    private void OnDisable()
    {
        if (gameManager != null)
        {
            gameManager.OnRoleFixedOnBet -= HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted -= HandleMaxBetExecuted;
        }
    }

    private void Update()
    {
        if (!blackHold) return;

        // UI draws later siblings over earlier ones, so re-sending the cover to the end each frame
        // keeps it above anything added or reordered under the target.
        if (keepOnTop && coverRect != null)
        {
            coverRect.SetAsLastSibling();
        }

        FitCoverToTarget();
    }

    private void HandleRoleFixedOnBet(Role role, GameManager.GameState state)
    {
        if (!blackOutOnThreeChance) return;
        if (role != Role.ThreeChance) return;

        ShowCover();
    }

    private void HandleMaxBetExecuted(GameManager.GameState state)
    {
        if (!restoreOnNextBet) return;

        HideCover();
    }

    public void ShowCover()
    {
        // Set before the creation check, so with no target the hold flag is still raised even
        // though nothing is shown.
        blackHold = true;

        CreateCoverIfNeeded();
        FitCoverToTarget();

        if (coverObject != null)
        {
            coverObject.SetActive(true);
        }

        if (coverImage != null)
        {
            coverImage.enabled = true;
            // Clicks still reach the board underneath, since the cover is only visual.
            coverImage.raycastTarget = false;
            // Reapplied on every show so a changed blackAlpha takes effect the next time the cover
            // appears.
            coverImage.color = new Color(0f, 0f, 0f, blackAlpha);
        }

        if (coverRect != null)
        {
            coverRect.SetAsLastSibling();
        }
    }

    public void HideCover()
    {
        blackHold = false;

        if (coverObject != null)
        {
            coverObject.SetActive(false);
        }
    }

    private void CreateCoverIfNeeded()
    {
        if (coverObject != null) return;
        // Without a target there is nothing to parent the cover to, so it stays uncreated and
        // later show/fit calls do nothing visible.
        if (targetRect == null) return;

        coverObject = new GameObject(
            "ThreeChanceBlackCover",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image)
        );

        // Passing false keeps local values, so the layout set in FitCoverToTarget is relative to
        // the target rather than preserving a world position.
        coverObject.transform.SetParent(targetRect, false);

        coverRect = coverObject.GetComponent<RectTransform>();
        coverImage = coverObject.GetComponent<Image>();

        coverImage.color = new Color(0f, 0f, 0f, blackAlpha);
        coverImage.raycastTarget = false;

        FitCoverToTarget();

        // Starts inactive so creating the cover alone never blacks out the board.
        coverObject.SetActive(false);
    }

    private void FitCoverToTarget()
    {
        if (coverRect == null) return;

        // Anchors spanning 0 to 1 with zero sizeDelta and position make the cover exactly fill its
        // parent; an 800x600 target gives an 800x600 cover.
        coverRect.anchorMin = Vector2.zero;
        coverRect.anchorMax = Vector2.one;

        coverRect.pivot = new Vector2(0.5f, 0.5f);
        coverRect.anchoredPosition = Vector2.zero;
        coverRect.sizeDelta = Vector2.zero;
        coverRect.localScale = Vector3.one;
        coverRect.localRotation = Quaternion.identity;
    }
}
