/*
 * Creates the one screen-space canvas that every UI piece of the mod hangs on. It offers small
 * helpers to add text and image nodes, to stretch them over a parent and to place them in top-left
 * pixel coordinates. Init must run before any Node call, because a null parent means the canvas.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InsideCoop.UI
{
    // Just enough canvas geometry for the overlay.
    // Screen.height is the canvas height in pixels; sizes are expressed
    // as a fraction of 1080.

    internal static class Ui
    {
        public static Canvas Canvas { get; private set; }
        public static Font Font { get; private set; }
        public static Font TitleFont { get; private set; }

        public static void Init()
        {
            // Repeated calls return early once the canvas exists.
            if (Canvas) return;
            var go = new GameObject("InsideCoop_UI", typeof(RectTransform));
            // Kept across scene loads, so the menu and splash outlive level changes.
            Object.DontDestroyOnLoad(go);
            Canvas = go.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = 32000;   // above the game's own canvas
            Font = FindFont("Arial");
            // Falls back to the body font when the title font is not loaded.
            TitleFont = FindFont("Oswald-Regular") ?? Font;
        }

        private static Font FindFont(string name)
        {
            // Loaded fonts are searched by name first; then Unity's built-in Arial is tried, and
            // null is returned if that fails too.
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                if (f.name == name) return f;
            try { return Resources.GetBuiltinResource<Font>("Arial.ttf"); }
            catch { return null; }
        }

        public static RectTransform Node(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the local layout instead of the world position.
            go.transform.SetParent(parent ? parent : Canvas.transform, false);
            return (RectTransform)go.transform;
        }

        public static Text Text(string name, Transform parent, int size, Color color,
                                TextAnchor align, Font font = null)
        {
            var node = Node(name, parent);
            node.gameObject.AddComponent<CanvasRenderer>();
            var t = node.gameObject.AddComponent<Text>();
            t.font = font ?? Font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.supportRichText = true;
            // Text wraps to the box width and may run past its bottom, which lets Overlay size the
            // panel from preferredHeight.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        public static RawImage Image(string name, Transform parent, Texture tex, Color color)
        {
            var node = Node(name, parent);
            node.gameObject.AddComponent<CanvasRenderer>();
            var i = node.gameObject.AddComponent<RawImage>();
            i.texture = tex;
            i.color = color;
            return i;
        }

        /// <summary>
        /// Stretches to the parent, with pixel margins in the order left, bottom, right, top.
        /// </summary>
        public static void Fill(RectTransform rt, float l = 0, float b = 0, float r = 0, float t = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(-r, -t);
        }

        // Position by top-left corner in screen pixels (canvas coordinates).
        public static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Anchor and pivot sit at the top-left, so x grows right and y down; y is negated
            // because the canvas y axis points up.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // Window height relative to 1080, never below 0.5.
        public static float Scale { get { return Mathf.Max(0.5f, Screen.height / 1080f); } }
    }
}
