/*
 * Button handlers for one save slot. Save and Delete act on the GameSession and then redraw an
 * optional SaveSlotView. Load restores the slot's data and then switches to loadSceneName.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SaveSlotButton : MonoBehaviour
{
    [Range(1, 3)]
    public int slot = 1;

    [Header("Load")]
    public string loadSceneName = "ReturnHub";
    public bool closePanelAfterSave = false;
    public GameObject panelToClose;

    public SaveSlotView slotView;

    public void Save()
    {
        if (GameSession.Instance != null)
        {
            GameSession.Instance.SaveGame(slot);
            Debug.Log($"Saved to slot {slot}");
        }

        // 保存後に表示更新
        if (slotView != null)
        {
            // This runs even when there is no session, and the view then shows its NO SESSION
            // state.
            slotView.Refresh();
        }

        // Closing is opt-in and needs both the flag and a panel reference.
        if (closePanelAfterSave && panelToClose != null)
        {
            panelToClose.SetActive(false);
        }
    }

    public void Load()
    {
        if (GameSession.Instance == null) return;

        // An empty slot stops Load before any scene change, so the player stays on the current
        // screen.
        if (!GameSession.Instance.HasSaveData(slot))
        {
            Debug.Log($"No Save Data : slot {slot}");
            return;
        }

        GameSession.Instance.LoadGame(slot);
        Debug.Log($"Loaded from slot {slot}");

        // With an empty scene name the data is loaded but the current scene stays active.
        if (!string.IsNullOrEmpty(loadSceneName))
        {
            SceneManager.LoadScene(loadSceneName);
        }
    }

    public void Delete()
    {
        if (GameSession.Instance != null)
        {
            GameSession.Instance.DeleteSaveData(slot);
            Debug.Log($"Deleted slot {slot}");
        }

        // 削除後に表示更新
        if (slotView != null)
        {
            // Like Save, this refreshes the view even when no session exists.
            slotView.Refresh();
        }
    }
}
