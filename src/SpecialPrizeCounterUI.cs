/*
 * Rewrites a text label every frame with the session's special prize count out of 10, or with a
 * dash when no session exists.
 */
using UnityEngine;
using TMPro;

public class SpecialPrizeCounterUI : MonoBehaviour
{
    [SerializeField] private TMP_Text counterText;

    private void Update()
    {
        GameSession gs = GameSession.Instance;

        if (counterText == null)
        {
            return;
        }

        if (gs == null)
        {
            counterText.text = "- / 10";
            return;
        }

        // Polling every frame keeps the label current with specialPrizes without needing events.
        counterText.text = $"{gs.specialPrizes}/10";
    }
}
