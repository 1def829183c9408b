// Stand-in for the engine's UI (UnityEngine.UI) and TextMeshPro (Il2CppTMPro): plain components
// that hold what the phone screen sets on them; a Button keeps its click listeners so a caller
// can press it.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }
    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; }
    }
    public class Mask : Behaviour { public bool showMaskGraphic { get; set; } = true; }
    public class GraphicRaycaster : Behaviour { }
    public class Button : Behaviour
    {
        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> listeners = [];
            public void AddListener(Action call) => listeners.Add(call);
            /// <summary>
            /// Runs the listeners added so far, in order; unlike the engine's Button, nothing
            /// clicks it by itself and there is no interactable flag to block it.
            /// </summary>
            public void Invoke() { foreach (Action call in listeners.ToArray()) call(); }
        }
        public Graphic targetGraphic { get; set; }
        public ButtonClickedEvent onClick { get; } = new();
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514 }
    public class TMP_FontAsset : UnityEngine.Object { }
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "default" }; }
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
    }
}
