/*
 * Copies the inspector color fields into the sibling Button's ColorBlock, switches it to
 * color-tint transitions, and can make its target graphic fully opaque. Apply runs on Reset,
 * OnValidate, Awake and OnEnable, and ExecuteAlways lets this happen in edit mode too, so
 * inspector changes reach the button at once.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
[RequireComponent(typeof(Button))]
public class ButtonAutoColor : MonoBehaviour
{
    [Header("Target Graphic")]
    [Tooltip("trueならボタン画像自体の透明度を255にする")]
    public bool forceGraphicAlpha255 = true;

    [Header("Button Colors")]
    public Color normalColor = new Color32(255, 255, 255, 0);
    public Color highlightedColor = new Color32(0, 0, 0, 200);
    public Color pressedColor = new Color32(0, 0, 0, 200);
    public Color selectedColor = new Color32(0, 0, 0, 200);
    public Color disabledColor = new Color32(255, 255, 255, 80);

    [Header("Transition")]
    public float fadeDuration = 0.1f;
    public float colorMultiplier = 1f;

    private Button _button;

    private void Reset()
    {
        Apply();
    }

    private void OnValidate()
    {
        Apply();
    }

    private void Awake()
    {
        Apply();
    }

    private void OnEnable()
    {
        Apply();
    }

    [ContextMenu("Apply Button Colors")]
    public void Apply()
    {
        if (_button == null)
        {
            _button = GetComponent<Button>();
        }

        if (_button == null) return;

        _button.transition = Selectable.Transition.ColorTint;

        // The tint's alpha is multiplied by the graphic's alpha, so a graphic below 1 would fade
        // every state's color as well.
        if (forceGraphicAlpha255 && _button.targetGraphic != null)
        {
            var c = _button.targetGraphic.color;
            c.a = 1f;
            _button.targetGraphic.color = c;
        }

        // ColorBlock is a struct, so this edits a copy that only takes effect when assigned back
        // below.
        var colors = _button.colors;
        colors.normalColor = normalColor;
        colors.highlightedColor = highlightedColor;
        colors.pressedColor = pressedColor;
        colors.selectedColor = selectedColor;
        colors.disabledColor = disabledColor;
        colors.fadeDuration = fadeDuration;
        colors.colorMultiplier = colorMultiplier;

        _button.colors = colors;
    }
}
