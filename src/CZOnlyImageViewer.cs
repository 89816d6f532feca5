/*
 * Shows a fixed sprite on a UI Image only while the GameManager state is CZ, or also UpperCZ when
 * includeUpperCZ is set. The check runs every Update, so visibility follows state changes by the
 * next frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class CZOnlyImageViewer : MonoBehaviour
{
    [Header("Reference")]
    [SerializeField] private GameManager gameManager;

    [Header("Target Image")]
    [SerializeField] private Image targetImage;

    [Header("Display Sprite")]
    [SerializeField] private Sprite czSprite;

    [Header("Option")]
    [SerializeField] private bool includeUpperCZ;

    private void Reset()
    {
        // Unity calls Reset when the component is added or reset in the editor, so this fills in
        // the Image on the same GameObject.
        targetImage = GetComponent<Image>();
    }

    private void Update()
    {
        if (gameManager == null || targetImage == null)
        {
            return;
        }

        bool visible =
            gameManager.currentState == GameManager.GameState.CZ;

        if (includeUpperCZ)
        {
            visible |=
                gameManager.currentState == GameManager.GameState.UpperCZ;
        }

        targetImage.enabled = visible;

        if (visible && czSprite != null)
        {
            // The sprite is only assigned when it differs. A null czSprite leaves whatever sprite
            // the image already has.
            if (targetImage.sprite != czSprite)
            {
                targetImage.sprite = czSprite;
            }
        }
    }
}
