/*
 * Lets the player pick one of three characters and stores the choice in the GameSession singleton.
 * It then highlights the matching frame and, if closeAfterSelect is set, hides the panel. Refresh
 * reads the selection back from the session as a string, so the highlights show the session's
 * stored state and not just the button that was pressed.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterSelectPanel : MonoBehaviour
{
    [Header("Highlight Images (optional)")]
    public Image frameA;
    public Image frameB;
    public Image frameC;

    [Header("Close after select")]
    public GameObject panelRoot;
    public bool closeAfterSelect = true;

    public void SelectA() => SetKey(GameSession.CharacterKey.A);
    public void SelectB() => SetKey(GameSession.CharacterKey.B);
    public void SelectC() => SetKey(GameSession.CharacterKey.C);

    void Start()
    {
        Refresh();
    }

    void SetKey(GameSession.CharacterKey key)
    {
        if (GameSession.Instance != null)
            GameSession.Instance.SetSelectedKey(key);

        Refresh();

        if (closeAfterSelect)
            ClosePanel();
    }

    /// <summary>
    /// Hides panelRoot when it is assigned, otherwise this component's own object.
    /// </summary>
    void ClosePanel()
    {
        (panelRoot != null ? panelRoot : gameObject).SetActive(false);
    }

    void Refresh()
    {
        if (GameSession.Instance == null) return;

        string k = GameSession.Instance.GetSelectedKeyString();
        // Null becomes an empty string, and whitespace and case are stripped, so " a" still
        // matches "A" and highlights frameA.
        k = (k ?? "").Trim().ToUpperInvariant();

        SetFrame(frameA, k == "A");
        SetFrame(frameB, k == "B");
        SetFrame(frameC, k == "C");
    }

    void SetFrame(Image img, bool on)
    {
        if (img == null) return;

        Color c = img.color;
        // The selected frame is fully opaque and the others dim to 20% alpha, keeping their RGB
        // colour.
        c.a = on ? 1f : 0.2f;
        img.color = c;
    }
}
