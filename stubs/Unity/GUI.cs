// Plain stand-in for Unity's immediate-mode GUI and UI types (UnityEngine, UnityEngine.UI), not
// the real thing: nothing is drawn; every Label and DrawTexture of a frame is recorded for the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; clipping = other.clipping; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13 };
    }

    /// <summary>One recorded draw call: a Label (Text set) or a DrawTexture (Texture set), in screen pixels.</summary>
    public sealed class GUIRecord
    {
        public string Text; public Texture Texture; public Color Color; public Rect Rect; public float Rotation; public GUIStyle Style;
        public override string ToString() => (Text != null ? "label \"" + Text + "\"" : "texture " + Texture?.name) + " " + Color + " at " + Rect;
    }

    public static class GUI
    {
        static readonly Stack<Vector2> Offsets = new Stack<Vector2>();
        static Vector2 _offset;
        static GUISkin _skin;
        /// <summary>Host-side: what this frame's OnGUI passes drew.</summary>
        public static readonly List<GUIRecord> Records = new List<GUIRecord>();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => _skin ? _skin : _skin = new GUISkin();
        internal static void BeginFrame() { Records.Clear(); Offsets.Clear(); _offset = Vector2.zero; color = Color.white; matrix = Matrix4x4.identity; }
        /// <summary>
        /// Only shifts later rects by the group's corner; Unity also clips whatever is drawn inside
        /// the group to its rect, which this stub does not.
        /// </summary>
        public static void BeginGroup(Rect position) { Offsets.Push(_offset); _offset += new Vector2(position.x, position.y); }
        public static void EndGroup() { if (Offsets.Count > 0) _offset = Offsets.Pop(); }
        /// <summary>
        /// Returns the scroll position exactly as given and clips nothing, whereas Unity's can
        /// return a position changed by scrolling input and clips the view to position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            BeginGroup(new Rect(position.x - scrollPosition.x, position.y - scrollPosition.y, viewRect.width, viewRect.height));
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();
        public static void Label(Rect position, string text, GUIStyle style) => Records.Add(new GUIRecord { Text = text, Color = color, Rect = Screen(position), Rotation = Angle(), Style = style });
        public static void DrawTexture(Rect position, Texture image) => Records.Add(new GUIRecord { Texture = image, Color = color, Rect = Screen(position), Rotation = Angle() });
        static Rect Screen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + _offset.x, r.y + _offset.y, 0)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + _offset.x, r.yMax + _offset.y, 0));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
        static float Angle() { Vector3 x = matrix.MultiplyVector(Vector3.right); return Mathf.Atan2(x.y, x.x) * Mathf.Rad2Deg; }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            Vector3 p = new Vector3(pivot.x, pivot.y, 0);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.AngleAxis(angle, Vector3.forward), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>Size in world units (screen pixels under an overlay canvas), centred on the pivot.</summary>
        public Vector2 sizeDelta { get; set; }
        public void GetWorldCorners(Vector3[] corners)
        {
            float w = sizeDelta.x / 2, h = sizeDelta.y / 2;
            corners[0] = TransformPoint(new Vector3(-w, -h, 0)); corners[1] = TransformPoint(new Vector3(-w, h, 0));
            corners[2] = TransformPoint(new Vector3(w, h, 0)); corners[3] = TransformPoint(new Vector3(w, -h, 0));
        }
    }

    public sealed class RectTransformUtility
    {
        /// <summary>Overlay canvases (no camera) map world units to screen pixels one to one.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class RawImage : Graphic { }
}
