using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The room's (ReturnHub) Sleep and its way to the map, which stays shut once the day's time is
/// over.
/// </summary>
public class RoomMenuController : MonoBehaviour
{
    [Header("Scenes")]
    [Tooltip("地図のシーン名（時間切れの間は行けない）")]
    public string mapSceneName = "Hub";

    public void Sleep()
    {
        if (GameSession.Instance == null) return;

        GameSession.Instance.SleepToNextDay();
    }

    public void GoToMap()
    {
        if (GameSession.Instance == null) return;
        if (!GameSession.Instance.CanGoToMap()) return;

        SceneManager.LoadScene(mapSceneName);
    }
}
