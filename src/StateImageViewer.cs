/*
 * Shows a sprite on a UI Image while the GameManager state is in a configurable list. In UpperCZ
 * or UpperST it can tint the sprite with a cycling rainbow plus a periodic white flash. Update
 * decides visibility and effect every frame. The image color captured by the first successful
 * CacheBase call is the base, and RestoreVisual returns to it whenever the effect is off or the
 * image is hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StateImageViewer : MonoBehaviour
{
    [Header("Reference")]
    [SerializeField] private GameManager gameManager;

    [Header("Target Image")]
    [SerializeField] private Image targetImage;

    [Header("Display Sprite")]
    [SerializeField] private Sprite displaySprite;

    [Header("Show On States（複数選択OK）")]
    [SerializeField]
    private List<GameManager.GameState> showStates =
        new List<GameManager.GameState>();

    [Header("Upper State Kirakira")]
    [SerializeField] private bool kirakiraInUpperState = true;
    [Tooltip("UpperCZ中にキラキラさせる")]
    [SerializeField] private bool kirakiraInUpperCZ = true;
    [Tooltip("UpperST中にキラキラさせる")]
    [SerializeField] private bool kirakiraInUpperST = true;
    [Tooltip("キラキラの速さ。大きいほど速い")]
    [SerializeField] private float kirakiraSpeed = 10.0f;
    [Tooltip("色変化の強さ。大きいほど派手")]
    [Range(0f, 1f)]
    [SerializeField] private float colorPower = 0.9f;
    [Tooltip("白く光る強さ")]
    [Range(0f, 1f)]
    [SerializeField] private float whiteFlashPower = 0.65f;
    [Tooltip("虹色を使う")]
    [SerializeField] private bool useRainbowTint = true;
    [Tooltip("虹色変化の速さ")]
    [SerializeField] private float rainbowSpeed = 0.65f;
    [Range(0f, 1f)]
    [SerializeField] private float rainbowSaturation = 1f;
    [Range(0f, 1f)]
    [SerializeField] private float rainbowValue = 1f;
    [Tooltip("キラッと感の鋭さ。大きいほど一瞬だけ白く強く光る")]
    [SerializeField] private float sparkleSharpness = 4f;

    /// <summary>
    /// Captured once from the image color with alpha forced to 1. After that, _initialized blocks
    /// recaching, so later color edits on the Image are not picked up.
    /// </summary>
    private Color _baseColor;
    private bool _initialized;

    private void Reset()
    {
        targetImage = GetComponent<Image>();
    }

    private void Awake()
    {
        CacheBase();
    }

    private void OnEnable()
    {
        CacheBase();
    }

    private void Update()
    {
        if (gameManager == null || targetImage == null)
        {
            return;
        }

        // Retried every frame, because Awake and OnEnable skip caching when targetImage is still
        // unassigned.
        CacheBase();

        // An empty showStates list never shows the image.
        bool visible = showStates.Contains(gameManager.currentState);

        targetImage.enabled = visible;

        if (!visible)
        {
            // The color is reset while hidden so the next showing starts from the base, not a
            // leftover flash color.
            RestoreVisual();
            return;
        }

        if (displaySprite != null && targetImage.sprite != displaySprite)
        {
            targetImage.sprite = displaySprite;
        }

        if (ShouldKirakira())
        {
            ApplyKirakira();
        }
        else
        {
            RestoreVisual();
        }
    }

    private bool ShouldKirakira()
    {
        // kirakiraInUpperState is a master switch over the two per-state flags.
        if (!kirakiraInUpperState || gameManager == null)
        {
            return false;
        }

        GameManager.GameState state = gameManager.currentState;

        return
            (kirakiraInUpperCZ && state == GameManager.GameState.UpperCZ) ||
            (kirakiraInUpperST && state == GameManager.GameState.UpperST);
    }

    private void CacheBase()
    {
        if (_initialized || targetImage == null)
        {
            return;
        }

        _baseColor = targetImage.color;
        _baseColor.a = 1f;
        _initialized = true;
    }

    private void ApplyKirakira()
    {
        // Unscaled time keeps the effect animating when Time.timeScale is 0.
        float t = Time.unscaledTime;

        float pulse = Mathf.Sin(t * kirakiraSpeed);

        // 0→1の明滅カーブ
        float f01 = (pulse + 1f) * 0.5f;

        // キラッと感:
        // power乗して頂点付近だけ強く光らせる
        float kirakiraPow = Mathf.Max(0.1f, sparkleSharpness);
        // Raising the 0–1 curve to a power keeps it near 0 except close to the peak. With
        // sharpness 4, f01 = 0.5 gives 0.0625, while f01 = 0.9 gives about 0.66.
        float sparkleAmount = Mathf.Pow(f01, kirakiraPow);

        Color c = _baseColor;

        // ==========================================
        // 色変化
        // ==========================================
        if (useRainbowTint)
        {
            // The hue wraps every 1/rainbowSpeed seconds, so the default 0.65 gives about 1.54 s
            // per full cycle.
            float hue =
                Mathf.Repeat(
                    t * rainbowSpeed,
                    1f
                );

            Color rainbow =
                Color.HSVToRGB(
                    hue,
                    Mathf.Clamp01(rainbowSaturation),
                    Mathf.Clamp01(rainbowValue)
                );

            // With colorPower 0.9, 10% of the base color remains in the tint.
            c = Color.Lerp(
                _baseColor,
                rainbow,
                Mathf.Clamp01(colorPower)
            );
        }

        // ==========================================
        // 一瞬だけ白く光る
        // ==========================================
        c = Color.Lerp(
            c,
            Color.white,
            sparkleAmount *
            Mathf.Clamp01(whiteFlashPower)
        );

        // At the pulse peak the white weight reaches whiteFlashPower (0.65 by default), so the
        // color only turns fully white when that value is 1.
        c.a = 1f;

        targetImage.color = c;
    }

    private void RestoreVisual()
    {
        // Before a base is cached there is nothing to return to, so the current color is left as
        // is.
        if (!_initialized || targetImage == null)
        {
            return;
        }

        Color c = _baseColor;
        c.a = 1f;
        targetImage.color = c;
    }
}
