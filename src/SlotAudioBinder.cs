/*
 * Registers this scene's AudioSources with the AudioManager singleton under fixed string keys:
 * three on the BGM bus and seven on the SE bus. It then asks the manager to apply volumes to
 * everything registered. Any source that is not assigned is skipped, and nothing happens at all
 * when no AudioManager instance exists.
 */
using UnityEngine;

public class SlotAudioBinder : MonoBehaviour
{
    [Header("BGM")]
    public AudioSource bgmMain;
    public AudioSource bgmBonus;
    public AudioSource bgmCZ;

    [Header("SE")]
    public AudioSource seUI;
    public AudioSource seReel;
    public AudioSource seHit;
    public AudioSource seVoice;

    /// <summary>
    /// These bonus voice and stop sources are registered on the SE bus, not a separate bus, so they
    /// follow the SE volume.
    /// </summary>
    [Header("Bonus PNG")]
    public AudioSource bonusLoopVoice;
    public AudioSource bonusStopSE;
    public AudioSource bonusStopVoice;

    void Start()
    {
        if (AudioManager.Instance == null) return;

        if (bgmMain != null)
            AudioManager.Instance.RegisterSource("BGM_Main", bgmMain, AudioManager.AudioBus.BGM, 1f, true);

        if (bgmBonus != null)
            AudioManager.Instance.RegisterSource("BGM_Bonus", bgmBonus, AudioManager.AudioBus.BGM, 1f, true);

        if (bgmCZ != null)
            AudioManager.Instance.RegisterSource("BGM_CZ", bgmCZ, AudioManager.AudioBus.BGM, 1f, true);

        if (seUI != null)
            AudioManager.Instance.RegisterSource("SE_UI", seUI, AudioManager.AudioBus.SE, 1f, true);

        if (seReel != null)
            AudioManager.Instance.RegisterSource("SE_Reel", seReel, AudioManager.AudioBus.SE, 1f, true);

        if (seHit != null)
            AudioManager.Instance.RegisterSource("SE_Hit", seHit, AudioManager.AudioBus.SE, 1f, true);

        if (seVoice != null)
            AudioManager.Instance.RegisterSource("SE_Voice", seVoice, AudioManager.AudioBus.SE, 1f, true);

        if (bonusLoopVoice != null)
            AudioManager.Instance.RegisterSource("Bonus_LoopVoice", bonusLoopVoice, AudioManager.AudioBus.SE, 1f, true);

        if (bonusStopSE != null)
            AudioManager.Instance.RegisterSource("Bonus_StopSE", bonusStopSE, AudioManager.AudioBus.SE, 1f, true);

        if (bonusStopVoice != null)
            AudioManager.Instance.RegisterSource("Bonus_StopVoice", bonusStopVoice, AudioManager.AudioBus.SE, 1f, true);

        // This is called once after all registrations, not once per source.
        AudioManager.Instance.ApplyAllVolumes();
    }
}
