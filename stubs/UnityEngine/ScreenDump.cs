// Stand-in for the Unity engine: what the screen shows, as text, since nothing is rendered. For
// every active object it lists its texts, images, buttons, canvas groups and what plays.
// Not a Unity API.
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Video;

namespace UnityEngine
{
    public static class ScreenDump
    {
        public static string Describe()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== scene {Engine.ActiveSceneName} ==");
            foreach (var go in Engine.Hierarchy())
            {
                if (!go.activeInHierarchy) continue;
                var parts = Parts(go);
                if (parts.Count > 0) sb.AppendLine($"{go.name}: {string.Join(" | ", parts)}");
            }
            return sb.ToString();
        }

        static List<string> Parts(GameObject go)
        {
            var parts = new List<string>();
            foreach (var c in go.GetComponents<Component>())
            {
                switch (c)
                {
                    case TMP_Text t when t.enabled && !string.IsNullOrEmpty(t.text):
                        parts.Add($"\"{t.text.Replace("\n", "\\n")}\"" + (t.color != Color.white ? " " + Hex(t.color) : ""));
                        break;
                    case Image i when i.enabled:
                        parts.Add($"image {(i.sprite != null ? i.sprite.name : "none")} {Hex(i.color)}"
                            + (i.alphaHitTestMinimumThreshold > 0f ? $" hit>={i.alphaHitTestMinimumThreshold:0.##}" : ""));
                        break;
                    case RawImage r when r.enabled:
                        parts.Add($"raw {(r.texture != null ? r.texture.name : "none")} {Hex(r.color)}");
                        break;
                    case Button b when b.enabled:
                        parts.Add((b.IsInteractable() ? "[button" : "[button off")
                            + (b.colors.normalColor != ColorBlock.defaultColorBlock.normalColor ? $" tint {Hex(b.CurrentTint)}" : "") + "]");
                        break;
                    case Slider s when s.enabled:
                        parts.Add($"[slider {s.value:0.##}]");
                        break;
                    case CanvasGroup g when g.enabled && g.alpha < 1f:
                        parts.Add($"alpha {g.alpha:0.##}");
                        break;
                    case AudioSource a when a.PlayingClipName != null:
                        parts.Add($"plays {a.PlayingClipName} vol {a.volume:0.##}");
                        break;
                    case VideoPlayer v when v.PlayingClipName != null:
                        parts.Add($"video {v.PlayingClipName}");
                        break;
                }
            }
            return parts;
        }

        static string Hex(Color c)
        {
            Color32 k = c;
            return $"#{k.r:X2}{k.g:X2}{k.b:X2}{k.a:X2}";
        }
    }
}
