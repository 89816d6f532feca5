/*
 * Shows, hides or flips the active state of one assigned panel object, and each method does
 * nothing when no panel is assigned.
 */
using UnityEngine;

public class CharacterPanelToggle : MonoBehaviour
{
    public GameObject characterPanel;

    public void ShowPanel()
    {
        if (characterPanel != null)
        {
            characterPanel.SetActive(true);
        }
    }

    public void HidePanel()
    {
        if (characterPanel != null)
        {
            characterPanel.SetActive(false);
        }
    }

    public void TogglePanel()
    {
        if (characterPanel != null)
        {
            // Flips the object's own activeSelf flag, so a panel under an inactive parent still
            // toggles its own setting.
            characterPanel.SetActive(!characterPanel.activeSelf);
        }
    }
}
