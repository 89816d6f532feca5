using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The cabinet's side lamp. SetColor lights it in a colour for that many seconds and then turns it
/// back to its off colour; a negative time (GameManager passes -1) keeps the colour until the next
/// call.
/// </summary>
public class SideLampController : MonoBehaviour
{
    public Image lampImage;
    public Color offColor = Color.black;

    float offAt = -1f;

    public void SetColor(Color color, float seconds)
    {
        if (lampImage != null) lampImage.color = color;
        offAt = seconds < 0f ? -1f : Time.time + seconds;
    }

    void Update()
    {
        if (offAt < 0f || Time.time < offAt) return;
        offAt = -1f;
        if (lampImage != null) lampImage.color = offColor;
    }
}
