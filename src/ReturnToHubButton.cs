using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// Wires its click in code, so the hub scene name comes from the field, not from an Inspector
/// OnClick entry.
/// </summary>
public class ReturnToHubButton : MonoBehaviour
{
    public Button button;
    public string hubSceneName = "ReturnHub";

    void Reset()
    {
        button = GetComponent<Button>();
    }

    void Start()
    {
        if (button == null)
            button = GetComponent<Button>();

        if (button != null)
        {
            // Clears the listeners added in code (the scene's OnClick entries stay), so the load is
            // added once.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
            SceneManager.LoadScene(hubSceneName);
            });
        }
    }
}
