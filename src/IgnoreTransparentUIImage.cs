/*
 * Lets clicks pass through Image pixels whose alpha is below threshold, applied once in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class IgnoreTransparentUIImage : MonoBehaviour
{
    [Range(0f, 1f)]
    public float threshold = 0.1f;

    private void Awake()
    {
        GetComponent<Image>().alphaHitTestMinimumThreshold = threshold;
    }
}
