/*
 * Start-menu button handlers. LoadGame restores slot 1 when it has data and always enters
 * nextScene, NewGame resets the session without changing scene, and the panel methods show or hide
 * the load panel.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartMenuController : MonoBehaviour
{
    public string nextScene = "ReturnHub";
    public GameObject loadPanel;

    public void LoadGame()
    {
        if (GameSession.Instance == null)
        {
            SceneManager.LoadScene(nextScene);
            return;
        }

        // Without save data the scene still loads, keeping whatever session state exists.
        if (GameSession.Instance.HasSaveData(1))
        {
            GameSession.Instance.LoadGame(1);
        }

        SceneManager.LoadScene(nextScene);
    }

    public void OpenLoadPanel()
    {
        loadPanel.SetActive(true);
    }

    public void CloseLoadPanel()
    {
        loadPanel.SetActive(false);
    }

    public void NewGame()
    {
        if (GameSession.Instance != null)
        {    
            GameSession.Instance.StartNewGame();
        }
    }
}
