// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, RectTransform,
// the Behaviour family, Canvas, CanvasGroup, Camera, Rigidbody, Texture2D, Sprite, Font and
// ImageConversion. Objects hold their state plainly (component lists, child lists, pixel arrays);
// nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        public bool destroyed;
        /// <summary>
        /// Destroy acts at once here: it flags the object and unhooks a GameObject from its parent,
        /// but leaves its children and components alone. Unity waits until the frame ends, destroys
        /// the children too, and makes a destroyed object compare equal to null, which this plain
        /// class never does.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject go && go.transform.parent != null) go.transform.SetParent(null, false);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) Attach((Component)Activator.CreateInstance(t));
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _active = value; }

        private Component Attach(Component c) { c.gameObject = c.gameObject ?? this; _components.Add(c); return c; }
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public T GetComponent<T>() where T : class
        {
            foreach (Component c in _components) if (c is T t) return t;
            return null;
        }
        internal void Collect<T>(List<T> into, bool includeInactive) where T : class
        {
            if (!includeInactive && !_active) return;
            foreach (Component c in _components) if (c is T t) into.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(into, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            gameObject.Collect(list, includeInactive);
            return list.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        /// <summary>World placement, kept as plain values by whoever moves the object.</summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        /// <summary>
        /// Here worldPositionStays is ignored and neither position nor the local values change,
        /// while Unity recomputes the local values to keep the world pose when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These fields are independent here and rect reads only sizeDelta and pivot, while in
        /// Unity the offsets, anchoredPosition and sizeDelta are linked views of one layout, and
        /// rect also depends on the anchors and the parent's size.
        /// </summary>
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, anchoredPosition, sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvas with identity scale: the rect sits centred on the screen.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            return rect != null;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance;
        public int sortingLayerID;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This is a plain field that the host sets, unlike Unity's Camera.main, which finds the
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main;
        /// <summary>Plain orthographic mapping: camera at screen centre, depth along its forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 d = world - transform.position;
            return new Vector3(Screen.width * 0.5f + Vector3.Dot(d, transform.right),
                Screen.height * 0.5f + Vector3.Dot(d, transform.up), Vector3.Dot(d, transform.forward));
        }
    }

    public class Rigidbody : Component { public Vector3 velocity; }

    public class Font : Object { }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            Reinitialize(width, height);
        }
        public void Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void SetPixels(Color[] colors) { Array.Copy(colors, _pixels, _pixels.Length); }
        /// <summary>
        /// Apply does nothing here, because SetPixels has already written the stored array, while
        /// Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;
        public Vector4 border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4(0, 0, 0, 0));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    /// <summary>Decodes 8-bit, non-interlaced RGB/RGBA PNGs into the texture's pixels (bottom row first).</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Here the signature bytes are skipped without a check, chunk CRCs are never read, and the
        /// texture's format is kept. Unity rejects data that is not a PNG or JPEG and may change
        /// the format after loading.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                int w = 0, h = 0, channels = 0, pos = 8;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (type == "IHDR")
                    {
                        w = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                        h = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                        if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                        channels = data[body + 9] == 6 ? 4 : data[body + 9] == 2 ? 3 : 0;
                        if (channels == 0) return false;
                    }
                    else if (type == "IDAT") idat.Write(data, body, len);
                    pos = body + len + 4;
                }
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] buf = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride];
                var pixels = new Color[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = buf[y * (stride + 1)];
                    var line = new byte[stride];
                    Array.Copy(buf, y * (stride + 1) + 1, line, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int pred = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                        line[i] = (byte)(line[i] + pred);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * channels;
                        pixels[(h - 1 - y) * w + x] = new Color(line[o] / 255f, line[o + 1] / 255f, line[o + 2] / 255f, channels == 4 ? line[o + 3] / 255f : 1f);
                    }
                    prev = line;
                }
                tex.Reinitialize(w, h);
                tex.SetPixels(pixels);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
