/*
 * Yes/no prompt: Show opens the panel with a message and stores a callback, and either button
 * closes it, running the callback only for yes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class ConfirmDialog : MonoBehaviour
{
    public GameObject panel;
    public TMP_Text messageText;
    public Button yesButton;
    public Button noButton;

    private Action onYesAction;

    void Awake()
    {
        panel.SetActive(false);

        // 二重登録防止
        noButton.onClick.RemoveAllListeners();
        noButton.onClick.AddListener(OnClickNo);

        yesButton.onClick.RemoveAllListeners();
        yesButton.onClick.AddListener(OnClickYes);
    }

    public void Show(string message, Action onYes)
    {
        panel.SetActive(true);
        messageText.text = message;
        // A second Show replaces any pending callback.
        onYesAction = onYes;
    }

    void OnClickYes()
    {
        onYesAction?.Invoke();
        Close();
    }

    void OnClickNo()
    {
        Close();
    }

    public void Close()
    {
        panel.SetActive(false);
        // Clearing the callback keeps a later yes from rerunning an earlier action.
        onYesAction = null;
    }
}
