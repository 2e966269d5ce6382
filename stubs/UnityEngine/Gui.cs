/*
 * Stand-in for Unity's IMGUI, textures, sprites, JSON and UI selection (GUI, GUILayout,
 * GUIStyle, Texture2D, Sprite, ImageConversion, JsonUtility, EventSystems.EventSystem,
 * UI.InputField). No renderer is rebuilt: GUI calls draw nothing, but the text labelled during
 * OnGUI is kept as GUI.LastFrame so the host can print what the last frame showed.
 * ImageConversion reads only the PNG header (width, height); JsonUtility hands on to
 * Newtonsoft.Json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { RGBA32 = 4 }

    public class Font : Object { }

    public class GUIStyleState { public Color textColor; public Texture2D background; }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0);
        public GUIStyle() { }
        /// <summary>
        /// Unlike Unity's copy constructor, which copies every setting, this one leaves padding,
        /// margin and border as new zero offsets.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public class GUILayoutOption { }

    public static class GUI
    {
        private static List<string> _current = new List<string>();
        /// <summary>Stand-in only: the text labelled during the last frame's OnGUI calls.</summary>
        public static IReadOnlyList<string> LastFrame { get; private set; } = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void BeginFrame() => _current = new List<string>();
        internal static void EndFrame() => LastFrame = _current;
        internal static void Add(string text) { if (!string.IsNullOrEmpty(text)) _current.Add(text); }

        public static void Label(Rect position, string text) => Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => Add(text);
    }

    public static class GUILayout
    {
        internal static int Lines;
        public static void BeginArea(Rect r) => Lines = 0;
        public static void EndArea() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Add(text); Lines++; }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Add(text); Lines++; }
    }

    /// <summary>
    /// Unity's GetLastRect gives the rect of the last laid-out control; this stub's spans every
    /// label since BeginArea, with a fixed width of 340.
    /// </summary>
    public static class GUILayoutUtility
    {
        /// <summary>A rect as tall as the labels laid out in the current area, 18 pixels a line.</summary>
        public static Rect GetLastRect() => new Rect(0, 0, 340, GUILayout.Lines * 18f);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// SetPixel and Apply keep no pixel data in this stub, unlike Unity, where the pixel is
        /// stored and Apply uploads it.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The arguments are ignored, so the sprite holds no texture or rect, unlike Unity's.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG's IHDR header; anything that is not a PNG is refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// Newtonsoft also writes public properties, which Unity's JsonUtility skips.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        private void Awake() => current = this;
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour { }
}
