/*
 * Forwards a button press to the session's click sound, and nothing plays when no session exists.
 */
using UnityEngine;

public class UIButtonSE : MonoBehaviour
{
    public void PlayClick()
    {
        GameSession.Instance?.PlayClick();
    }
}
