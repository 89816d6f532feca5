/*
 * Hooks a button to load the shop scene named in GameSession.lastShopSceneName; a click does
 * nothing when no session exists or that name is empty.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class ReturnToShopButton : MonoBehaviour
{
    public Button button;

    void Reset()
    {
        button = GetComponent<Button>();
    }

    void Start()
    {
        // Uses a Button on the same object when none was assigned in the Inspector.
        if (button == null)
            button = GetComponent<Button>();

        // Listeners added in code are removed (the scene's OnClick entries stay) before ReturnToShop.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(ReturnToShop);
    }

    void ReturnToShop()
    {
        if (GameSession.Instance == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(GameSession.Instance.lastShopSceneName))
        {
            return;
        }

        SceneManager.LoadScene(GameSession.Instance.lastShopSceneName);
    }
}
