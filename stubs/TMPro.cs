// Stand-in for TextMeshPro's UI text and dropdown, which cannot be had here: plain fields, no rendering.
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public abstract class TMP_Text : UIBehaviour
    {
        public string text;
        public float fontSize = 36f;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : UIBehaviour { }
}
