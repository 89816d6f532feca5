/*
 * At Start, deactivates its own object unless the session day is at least showDay; with no session
 * the day counts as 1.
 */
using UnityEngine;

public class DayVisibleController : MonoBehaviour
{
    public int showDay = 16;

    void Start()
    {
        Apply();
    }

    void Apply()
    {
        GameSession gs = GameSession.Instance;
        int day = gs != null ? gs.day : 1;

        gameObject.SetActive(day >= showDay);
    }
}
