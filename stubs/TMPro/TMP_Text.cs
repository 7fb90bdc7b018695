/*
 * Stand-in for TextMesh Pro's text components: the text they show and how many of its characters
 * are visible.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public int maxVisibleCharacters { get; set; } = 99999;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
