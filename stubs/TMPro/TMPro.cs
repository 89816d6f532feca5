// Stand-in for the TextMesh Pro package (TMPro): text components that keep their text and colour.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float preferredHeight => fontSize * 1.2f * (text ?? "").Split('\n').Length;
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

}
