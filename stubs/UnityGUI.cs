// Stand-in for Unity's immediate-mode GUI (IMGUI), screen, cursor and textures (namespace
// UnityEngine). Nothing is rendered: each label, button and texture of a frame is recorded with
// its screen rectangle, and a button reports a click inside it.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) { return p.x >= x && p.x < xMax && p.y >= y && p.y < yMax; }
        /// <summary>
        /// Unity prints (x:…, y:…, width:…, height:…); this gives four whole numbers.
        /// </summary>
        public override string ToString() { return x.ToString("0") + " " + y.ToString("0") + " " + width.ToString("0") + " " + height.ToString("0"); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public struct Matrix4x4
    {
        public Vector2 scale, pivot;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum EventType { MouseDown, ScrollWheel, Repaint, Used }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Cursor
    {
        /// <summary>
        /// Unity starts with the cursor visible and unlocked; this stub starts it hidden and
        /// locked.
        /// </summary>
        public static bool visible = false;
        public static CursorLockMode lockState = CursorLockMode.Locked;
    }

    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public void Use() { type = EventType.Used; }
    }

    public class Font
    {
        /// <summary>There are no OS fonts here.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) { return null; }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D(4, 4) { name = "white" };

        /// <summary>
        /// format and mipChain are ignored, and no pixel storage is made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size from a PNG's IHDR header.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is read, and only for its size; Unity's LoadImage also accepts JPG and
            // fills the pixels.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        public int fontSize = 13;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>A rough size: each character about 0.6 of the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            return new Vector2(content.text.Length * fontSize * 0.6f, fontSize * 1.4f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            // Unity multiplies the scaling into the current GUI.matrix; this replaces it.
            GUI.matrix = new Matrix4x4 { scale = scale, pivot = pivot };
        }
    }

    /// <summary>One label, button or texture drawn in a frame, in screen coordinates.</summary>
    public struct GUIRecord
    {
        public string kind, text;
        public Rect rect;
        public override string ToString() { return kind + " \"" + text + "\" " + rect; }
    }

    public static class GUI
    {
        public static readonly List<GUIRecord> records = new List<GUIRecord>();
        static readonly Stack<Rect> groups = new Stack<Rect>();

        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix;

        static Rect Screen(Rect r)
        {
            if (groups.Count == 0) return r;
            var g = groups.Peek();
            return new Rect(g.x + r.x, g.y + r.y, r.width, r.height);
        }

        static Rect Record(string kind, string text, Rect r)
        {
            r = Screen(r);
            // What falls wholly outside the group is clipped away.
            bool clipped = groups.Count > 0 && (r.yMax <= groups.Peek().y || r.y >= groups.Peek().yMax);
            // Unity clips a group on both axes; here only rects wholly above or below it are
            // dropped, so one beside it is still recorded.
            if (!clipped) records.Add(new GUIRecord { kind = kind, text = text, rect = r });
            return r;
        }

        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text, position); }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            var r = Record("button", text, position);
            var e = Event.current;
            // A click counts on MouseDown here; Unity's GUI.Button returns true when the mouse is
            // released over it.
            if (!enabled || e.type != EventType.MouseDown || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Button(position, content.text, style); }

        public static void DrawTexture(Rect position, Texture image) { Record("texture", image.name, position); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image); }

        public static void BeginGroup(Rect position) { groups.Push(Screen(position)); }
        public static void EndGroup() { groups.Pop(); }
    }
}
