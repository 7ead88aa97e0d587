// Stand-in for the Unity engine's UnityEngine.UI: plain holders, nothing is drawn or laid out.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Keeps the UI values a test reads or writes, drawing nothing; the layout groups here never
    /// arrange their children, unlike Unity's.
    /// </summary>
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }

        public RectTransform rectTransform
        {
            get { return gameObject.EnsureRectTransform(); }
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        // What a click invokes.
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class VerticalLayoutGroup : Behaviour
    {
    }

    public class GridLayoutGroup : Behaviour
    {
    }
}
