/*
 * Keeps a UI slider and one background-music AudioSource in step: the slider starts at the
 * source's volume and then sets it.
 */
using UnityEngine;
using UnityEngine.UI;

public class BGMVolumeController : MonoBehaviour
{
    public AudioSource bgmSource;
    public Slider slider;

    void Start()
    {
        // This is set before the listener is added, so this first assignment does not call
        // SetVolume.
        slider.value = bgmSource.volume;
        slider.onValueChanged.AddListener(SetVolume);
    }

    void SetVolume(float value)
    {
        bgmSource.volume = value;
    }
}
