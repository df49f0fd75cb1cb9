/*
 * Stand-in of the Unity engine's UI: the canvas with its pre-render event, text and raw image
 * graphics that only hold what they show, and the event system that remembers the selected object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public static event Action willRenderCanvases;

        internal static void RaiseWillRender()
        {
            var all = willRenderCanvases;
            if (all == null) return;
            foreach (Action a in all.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;

        /// <summary>One line of 1.2 font sizes per line of text; no wrapping is measured.</summary>
        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * 1.2f;

        /// <summary>Texts that are drawn: enabled, active, and under an enabled canvas.</summary>
        internal static IEnumerable<Text> Visible() =>
            Object.FindObjectsOfType<Text>().Where(t => t.enabled && t.GetComponentInParent<Canvas>() is Canvas c && c.enabled)
                .OrderBy(t => t.GetComponentInParent<Canvas>().sortingOrder).ThenBy(t => HierarchyKey(t.transform), StringComparer.Ordinal);

        /// <summary>Where a node sits in the hierarchy: its root's id, then the sibling index at each level.</summary>
        static string HierarchyKey(Transform t) => t.parent == null ? t.GetInstanceID().ToString("D9") : HierarchyKey(t.parent) + "/" + t.GetSiblingIndex().ToString("D5");
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() { if (current == null) current = this; }
    }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public BaseEventData(EventSystem eventSystem) { }
        public void Use() => used = true;
    }
}
