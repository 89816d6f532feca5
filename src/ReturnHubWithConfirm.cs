/*
 * Shows a ConfirmDialog warning that state resets, and loads the ReturnHub scene only inside the
 * callback handed to Show, so nothing loads until that callback runs.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class ReturnHubWithConfirm : MonoBehaviour
{
    public ConfirmDialog confirmDialog;

    public void TryReturnHub()
    {
        Debug.Log("TryReturnHub called");

        if (confirmDialog == null)
        {
            Debug.LogError("confirmDialog is null");
            return;
        }

        confirmDialog.Show(
            "部屋に戻りますか？\n設定は変わりませんが状態はリセットされます。",
            () =>
            {
                SceneManager.LoadScene("ReturnHub");
            }
        );
    }
}
