/*
 * Chooses one of two sprites for an Image based on whether the session day has reached switchDay.
 * Apply runs at Start and can be called again after the day changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class DayImageSwitcher : MonoBehaviour
{
    [Header("Target")]
    public Image targetImage;

    [Header("Sprites")]
    public Sprite beforeUnlockSprite;
    public Sprite afterUnlockSprite;

    [Header("Day Setting")]
    public int switchDay = 16;

    void Start()
    {
        Apply();
    }

    public void Apply()
    {
        if (targetImage == null)
            targetImage = GetComponent<Image>();

        if (targetImage == null)
            return;

        GameSession gs = GameSession.Instance;
        // With no session the day counts as 1, so the before sprite shows unless switchDay is 1 or
        // less.
        int day = gs != null ? gs.day : 1;

        if (day >= switchDay)
            targetImage.sprite = afterUnlockSprite;
        else
            targetImage.sprite = beforeUnlockSprite;
    }
}
