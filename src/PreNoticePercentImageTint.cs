/*
 * Tints an image each frame to reflect the pre-notice rate chosen on PreNoticeAndSTLampManager,
 * showing it only while GameManager is in Normal or one of the Pre states. The rate picks a base
 * color. That color can be multiplied by a color swinging between two loop colors, and its alpha
 * can swing between two limits.
 */
using UnityEngine;
using UnityEngine.UI;

public class PreNoticePercentImageTint : MonoBehaviour
{
    [Header("Refs")]
    public GameManager gm;
    public PreNoticeAndSTLampManager preNoticeManager;

    public Image targetImage;

    [Header("Colors by Rate")]
    public Color colorOff = new Color(1f, 1f, 1f, 0f);

    public Color color25 = new Color(0.15f, 0.55f, 1f, 0.706f);
    public Color color50 = new Color(1f, 0.30f, 0.75f, 0.706f);
    public Color color100 = new Color(1f, 0.10f, 0.15f, 0.706f);

    [Header("Loop Settings")]
    public bool enableAlphaLoop = true;
    public bool enableColorLoop = true;

    [Range(0f, 1f)] public float minAlpha = 0.15f;
    [Range(0f, 1f)] public float maxAlpha = 0.706f;

    public float alphaLoopSpeed = 2f;
    public float colorLoopSpeed = 1f;

    [Header("Color Loop Add")]
    public Color loopColorA = new Color(1f, 1f, 1f, 1f);
    public Color loopColorB = new Color(1f, 0.85f, 0.2f, 1f);

    /// <summary>
    /// Reset runs when the component is added or reset in the editor, filling targetImage from an
    /// Image on the same object.
    /// </summary>
    private void Reset()
    {
        if (targetImage == null)
            targetImage = GetComponent<Image>();
    }

    private void Update()
    {
        if (gm == null || targetImage == null)
            return;

        bool showPercent =
            gm.currentState == GameManager.GameState.Normal ||
            gm.currentState == GameManager.GameState.PreFake ||
            gm.currentState == GameManager.GameState.PreCZ ||
            gm.currentState == GameManager.GameState.PreST ||
            gm.currentState == GameManager.GameState.PreBonus;

        if (!showPercent)
        {
            targetImage.enabled = false;
            return;
        }

        targetImage.enabled = true;

        // Without the manager the image stays enabled with whatever color it last had.
        if (preNoticeManager == null)
            return;

        Color baseColor = GetBaseColor();

        if (preNoticeManager.preNoticeRate == PreNoticeAndSTLampManager.PreNoticeRate.Off)
        {
            targetImage.color = colorOff;
            return;
        }

        Color result = baseColor;

        if (enableColorLoop)
        {
            // PingPong runs 0 to 1 and back, and at colorLoopSpeed 1 one sweep takes a second. At
            // colorT 1 with the default colors, color25 (0.15, 0.55, 1) becomes (0.15, 0.4675,
            // 0.2), since each channel is multiplied by loopColorB.
            float colorT = Mathf.PingPong(Time.time * colorLoopSpeed, 1f);
            Color colorAdd = Color.Lerp(loopColorA, loopColorB, colorT);

            result.r *= colorAdd.r;
            result.g *= colorAdd.g;
            result.b *= colorAdd.b;
        }

        if (enableAlphaLoop)
        {
            // At alphaLoopSpeed 2 the alpha climbs from minAlpha to maxAlpha in 0.5 s and falls
            // back in another 0.5 s.
            float alphaT = Mathf.PingPong(Time.time * alphaLoopSpeed, 1f);
            result.a = Mathf.Lerp(minAlpha, maxAlpha, alphaT);
        }
        else
        {
            result.a = baseColor.a;
        }

        targetImage.color = result;
    }

    private Color GetBaseColor()
    {
        switch (preNoticeManager.preNoticeRate)
        {
            case PreNoticeAndSTLampManager.PreNoticeRate.Rate25:
                return color25;
            case PreNoticeAndSTLampManager.PreNoticeRate.Rate50:
                return color50;
            case PreNoticeAndSTLampManager.PreNoticeRate.Rate100:
                return color100;
            case PreNoticeAndSTLampManager.PreNoticeRate.Off:
            default:
                return colorOff;
        }
    }
}
