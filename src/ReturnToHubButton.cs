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
            // Clears other listeners so this load is the only action of the click.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
            SceneManager.LoadScene(hubSceneName);
            });
        }
    }
}
