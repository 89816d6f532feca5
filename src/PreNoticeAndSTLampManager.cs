/*
 * Drives a pre-notice lamp and its sound from GameManager events, and shows on four buttons which
 * of four pre-notice rates is selected. A pre-notice signal only reserves the effect. The next bet
 * trigger consumes the reservation and rolls against the selected rate; on a pass it plays the
 * sound and flashes the lamp red before leaving it white. Entering CZ, ST, bonus or upper states
 * clears the lamp, unless a reservation made in ST is being held. Every path that starts or clears
 * the effect first stops the single flash coroutine held in _preNoticeCo.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PreNoticeAndSTLampManager : MonoBehaviour
{
    [Header("Refs")]
    public GameManager gm;

    [Header("Lamp Image")]
    public Image preNoticeLamp;

    [Header("Rate Button Images")]
    public Image offButtonImage;
    public Image rate25ButtonImage;
    public Image rate50ButtonImage;
    public Image rate100ButtonImage;

    [Header("Button Colors")]
    public Color buttonOffColor = new Color(1f, 1f, 1f, 0.15f);
    public Color buttonSelectedOffColor = new Color(1f, 1f, 1f, 0.6f);
    public Color buttonSelected25Color = new Color(0.15f, 0.55f, 1f, 0.9f);
    public Color buttonSelected50Color = new Color(1f, 0.3f, 0.75f, 0.9f);
    public Color buttonSelected100Color = new Color(1f, 0.1f, 0.15f, 0.9f);

    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip preNoticeSe;
    [Range(0f, 1f)] public float seVolume = 1.0f;

    public enum PreNoticeRate
    {
        Off,
        Rate25,
        Rate50,
        Rate100
    }

    [Header("Pre Notice Rate")]
    public PreNoticeRate preNoticeRate = PreNoticeRate.Rate50;

    [Header("Colors")]
    public Color offColor = new Color(1f, 1f, 1f, 0f);
    public Color redColor = new Color(1f, 0.15f, 0.15f, 1f);
    public Color whiteColor = new Color(1f, 1f, 1f, 1f);

    [Header("Flash Settings")]
    [Min(1)] public int redFlashCount = 10;
    [Min(0.001f)] public float redFlashInterval = 0.01f;

    /// <summary>
    /// Handle of the running flash, kept so a new trigger or a clear can stop it; null when nothing
    /// is flashing.
    /// </summary>
    private Coroutine _preNoticeCo;
    private bool _preNoticeReserved;
    /// <summary>
    /// Set when the reservation was made while GameManager was in ST; while true,
    /// HandleStateChanged ignores every transition.
    /// </summary>
    private bool _reservedInST;

    /// <summary>
    /// Subscription happens only if gm is already assigned when the component is enabled; assigning
    /// gm later has no effect until the component is disabled and enabled again.
    /// </summary>
    private void OnEnable()
    {
        if (gm != null)
        {
            gm.OnPreNoticeSignal += HandlePreNoticeSignal;
            gm.OnPreNoticeBetTriggered += HandlePreNoticeBetTriggered;
            gm.OnStateChanged += HandleStateChanged;
        }
    }

    private void OnDisable()
    {
        if (gm != null)
        {
            gm.OnPreNoticeSignal -= HandlePreNoticeSignal;
            gm.OnPreNoticeBetTriggered -= HandlePreNoticeBetTriggered;
            gm.OnStateChanged -= HandleStateChanged;
        }
    }

    private void Start()
    {
        SetLampOffImmediate();
        RefreshRateButtonVisuals();
    }

    /// <summary>
    /// Repainting every frame makes rate changes made outside the setter methods, such as in the
    /// inspector, show on the buttons as well.
    /// </summary>
    private void Update()
    {
        RefreshRateButtonVisuals();
    }

    private void HandlePreNoticeSignal(bool on)
    {
        if (!on)
        {
            ForceClearPreNotice();
            return;
        }

        // Turning on only records the reservation; nothing lights until
        // HandlePreNoticeBetTriggered runs.
        _preNoticeReserved = true;
        _reservedInST = gm != null && gm.currentState == GameManager.GameState.ST;
    }

    private void HandlePreNoticeBetTriggered()
    {
        if (!_preNoticeReserved)
            return;

        // The ST flag is saved, cleared with the reservation, and written back only after the
        // flash starts. A lost roll therefore leaves it false, while a pre-notice played in ST
        // stays shielded from state-change clearing until the signal goes off or
        // ClearPreNoticeFromGame runs.
        bool reservedInST = _reservedInST;

        _preNoticeReserved = false;
        _reservedInST = false;

        if (_preNoticeCo != null)
        {
            StopCoroutine(_preNoticeCo);
            _preNoticeCo = null;
        }

        if (!ShouldPlayPreNotice())
        {
            SetLampOffImmediate();
            return;
        }

        PlayPreNoticeSe();
        _preNoticeCo = StartCoroutine(CoPreNoticeFlashThenWhite());

        _reservedInST = reservedInST;
    }

    /// <summary>
    /// Bypasses both the reservation and the rate roll, so the effect plays even with the rate set
    /// to Off, and it clears the ST flag so later state changes can clear the lamp.
    /// </summary>
    public void PlayPreNoticeNowForce()
    {
        _preNoticeReserved = false;
        _reservedInST = false;

        if (_preNoticeCo != null)
        {
            StopCoroutine(_preNoticeCo);
            _preNoticeCo = null;
        }

        PlayPreNoticeSe();
        _preNoticeCo = StartCoroutine(CoPreNoticeFlashThenWhite());
    }

    private void HandleStateChanged(GameManager.GameState prev, GameManager.GameState now)
    {
        if (_reservedInST)
            return;

        // Entering any of these states drops both a pending reservation and a lit lamp; entering
        // Normal or the Pre states leaves them alone.
        if (now == GameManager.GameState.CZ ||
            now == GameManager.GameState.ST ||
            now == GameManager.GameState.BonusPrepareRed ||
            now == GameManager.GameState.BonusPrepareBlue ||
            now == GameManager.GameState.Bonus ||
            now == GameManager.GameState.UpperCZ ||
            now == GameManager.GameState.UpperST)
        {
            ForceClearPreNotice();
        }
    }

    public void ClearPreNoticeFromGame()
    {
        ForceClearPreNotice();
    }

    private void ForceClearPreNotice()
    {
        _preNoticeReserved = false;
        _reservedInST = false;

        if (_preNoticeCo != null)
        {
            StopCoroutine(_preNoticeCo);
            _preNoticeCo = null;
        }

        SetLampOffImmediate();
    }

    /// <summary>
    /// Random.value lies in [0, 1], so Rate25 passes only for draws below 0.25: a draw of 0.2 plays
    /// and 0.3 does not, about one trigger in four.
    /// </summary>
    private bool ShouldPlayPreNotice()
    {
        switch (preNoticeRate)
        {
            case PreNoticeRate.Off:
                return false;
            case PreNoticeRate.Rate25:
                return Random.value < 0.25f;
            case PreNoticeRate.Rate50:
                return Random.value < 0.50f;
            case PreNoticeRate.Rate100:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// With the default 10 flashes at 0.01 s, the lamp alternates red and off through 20 waits, at
    /// least 0.2 s of scaled time, and then stays white until a clear turns it off.
    /// </summary>
    private IEnumerator CoPreNoticeFlashThenWhite()
    {
        if (preNoticeLamp == null)
            yield break;

        for (int i = 0; i < redFlashCount; i++)
        {
            preNoticeLamp.color = redColor;
            yield return new WaitForSeconds(redFlashInterval);

            preNoticeLamp.color = offColor;
            yield return new WaitForSeconds(redFlashInterval);
        }

        preNoticeLamp.color = whiteColor;
        _preNoticeCo = null;
    }

    private void SetLampOffImmediate()
    {
        if (preNoticeLamp != null)
            preNoticeLamp.color = offColor;
    }

    private void PlayPreNoticeSe()
    {
        if (audioSource == null || preNoticeSe == null)
            return;

        audioSource.PlayOneShot(preNoticeSe, seVolume);
    }

    public void SetPreNoticeRateOff()
    {
        preNoticeRate = PreNoticeRate.Off;
        RefreshRateButtonVisuals();
    }

    public void SetPreNoticeRate25()
    {
        preNoticeRate = PreNoticeRate.Rate25;
        RefreshRateButtonVisuals();
    }

    public void SetPreNoticeRate50()
    {
        preNoticeRate = PreNoticeRate.Rate50;
        RefreshRateButtonVisuals();
    }

    public void SetPreNoticeRate100()
    {
        preNoticeRate = PreNoticeRate.Rate100;
        RefreshRateButtonVisuals();
    }

    /// <summary>
    /// Maps 0 to 3 onto Off, 25, 50 and 100 in that order; any other value leaves the rate
    /// unchanged but still repaints the buttons.
    /// </summary>
    public void SetPreNoticeRateByInt(int value)
    {
        switch (value)
        {
            case 0: preNoticeRate = PreNoticeRate.Off; break;
            case 1: preNoticeRate = PreNoticeRate.Rate25; break;
            case 2: preNoticeRate = PreNoticeRate.Rate50; break;
            case 3: preNoticeRate = PreNoticeRate.Rate100; break;
        }

        RefreshRateButtonVisuals();
    }

    /// <summary>
    /// Every button is dimmed first and then only the one matching the rate is recolored, so one
    /// highlight remains; missing images are skipped.
    /// </summary>
    private void RefreshRateButtonVisuals()
    {
        SetButtonDim(offButtonImage);
        SetButtonDim(rate25ButtonImage);
        SetButtonDim(rate50ButtonImage);
        SetButtonDim(rate100ButtonImage);

        switch (preNoticeRate)
        {
            case PreNoticeRate.Off:
                SetButtonColor(offButtonImage, buttonSelectedOffColor);
                break;
            case PreNoticeRate.Rate25:
                SetButtonColor(rate25ButtonImage, buttonSelected25Color);
                break;
            case PreNoticeRate.Rate50:
                SetButtonColor(rate50ButtonImage, buttonSelected50Color);
                break;
            case PreNoticeRate.Rate100:
                SetButtonColor(rate100ButtonImage, buttonSelected100Color);
                break;
        }
    }

    private void SetButtonDim(Image img)
    {
        if (img == null) return;
        img.color = buttonOffColor;
    }

    private void SetButtonColor(Image img, Color color)
    {
        if (img == null) return;
        img.color = color;
    }
}
