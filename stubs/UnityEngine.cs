/*
 * Stand-in for UnityEngine, UnityEngine.UI and Il2CppTMPro: a plain scene of game objects and
 * components, the math types, time, input, textures and sprites, particles and materials, with
 * only the members that the mod and the stand-in game call. StandIn.Engine steps its frames.
 */
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIn;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        internal bool Destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.Destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Engine.Scene.Where(go => go && (includeInactive || go.activeInHierarchy))
                .SelectMany(go => go.Components.OfType<T>()).Where(c => c).ToArray();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy keeps the original's name, whereas Unity adds "(Clone)" to the name of an
            // instantiated object.
            var copy = original.Copy();
            copy.transform.SetParent(parent);
            return copy;
        }

        public static void Destroy(Object target, float delay = 0f) => Engine.DestroyLater(target, delay);

        public static void DestroyImmediate(Object target)
        {
            switch (target)
            {
                case null: return;
                case GameObject go:
                    foreach (var child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                    go.transform.SetParent(null);
                    foreach (var c in go.Components) c.Destroyed = true;
                    Engine.Scene.Remove(go);
                    break;
                case Component c:
                    c.gameObject.Components.Remove(c);
                    break;
            }
            target.Destroyed = true;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Attach(new Transform());
            Engine.Scene.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            !includeInactive && !activeInHierarchy ? Array.Empty<T>()
                : Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            if (component is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, as in Unity.
                foreach (var child in transform.Children.ToArray()) child.SetParent(t);
                t.SetParent(transform.parent);
                transform.SetParent(null);
                Components.Remove(transform);
            }
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is Transform t) transform = t;
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { _active = _active };
            copy.Components.Clear();
            foreach (var c in Components)
            {
                var clone = c.Clone();
                clone.Destroyed = false;
                if (clone is Transform t) t.Children.Clear();
                copy.Attach(clone);
            }
            foreach (var child in transform.Children.ToArray()) child.gameObject.Copy().transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Engine.Start(routine, this);
            return new Coroutine();
        }

        /// <summary>Unity calls it each frame on an active behaviour.</summary>
        protected internal virtual void Update() { }
    }

    public sealed class Coroutine { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }
        /// <summary>
        /// This rotation is a stored value and is not linked to localEulerAngles. In Unity the two
        /// always agree.
        /// </summary>
        public Quaternion rotation { get; set; }

        public Vector3 position
        {
            // World position is the sum of the local positions up the chain, with parent rotation
            // and scale ignored. Unity applies both.
            get => (parent?.position ?? Vector3.zero) + localPosition;
            set => localPosition = value - (parent?.position ?? Vector3.zero);
        }

        public Vector3 lossyScale
        {
            get
            {
                var p = parent?.lossyScale ?? Vector3.one;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        /// <summary>
        /// Local position is kept, so the world position moves with the new parent. Unity's
        /// SetParent keeps the world position by default.
        /// </summary>
        public void SetParent(Transform value)
        {
            parent?.Children.Remove(this);
            parent = value;
            value?.Children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(0, this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        /// <summary>
        /// Only the angles are stored. Unity builds a real quaternion from them.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new Vector3(x, y, z) };
    }

    /// <summary>
    /// As a record struct, Color compares its four fields exactly, whereas Unity's Color equality
    /// allows a tiny difference.
    /// </summary>
    public record struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color operator *(Color c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Sqrt(float f) => MathF.Sqrt(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public enum KeyCode
    {
        None, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftControl, RightControl, LeftAlt, RightAlt, LeftShift, RightShift,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new(), Held = new();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public int width { get; private set; }
        public int height { get; private set; }
        /// <summary>
        /// The texture takes the given array whatever its length, where Unity rejects an array that
        /// does not match the texture's size. Apply does nothing.
        /// </summary>
        public void SetPixels(Il2CppStructArray<Color> colors) => _pixels = colors.ToArray();
        public void Apply() { }

        /// <summary>Reads a PNG's size from its header; the pixels stay blank.</summary>
        internal bool Load(byte[] data)
        {
            // Only PNG data is accepted, and it is known by the signature's letters. Unity's
            // LoadImage also reads JPG and decodes the pixels.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            _pixels = new Color[width * height];
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data) => texture.Load(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is ignored, whereas a Unity sprite keeps the pivot it was made with.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// This takes the first camera on an active object, where Unity's Camera.main takes the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        /// <summary>A top-down view: ten pixels a metre around the centre of a 1920 × 1080 screen.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => new(960 + 10 * (p.x - transform.position.x), 540 + 10 * (p.z - transform.position.z), 0);
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera cam, out Vector2 local)
        {
            // The rectangle and camera are ignored, and the result is always true and measured
            // from the centre of a 1920 × 1080 screen. Unity maps into the given rectangle's own
            // local space.
            local = screen - new Vector2(960, 540);
            return true;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private Color _startColor = Color.white;
        public bool isPlaying { get; private set; }
        public MainModule main => new(this);
        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            Output.Write($"[Unity] particles « {name} » playing in {_startColor}");
        }
        public void Stop(bool withChildren = true) => isPlaying = false;

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;
            public MinMaxGradient startColor
            {
                get => new(_system._startColor);
                set => _system._startColor = value.color;
            }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) => this.color = color;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        public Material(params string[] properties) { foreach (var p in properties) _colors[p] = Color.white; }
        public Material(Material source) => _colors = new(source._colors);
        public bool HasProperty(string property) => _colors.ContainsKey(property);
        public Color GetColor(string property) => _colors[property];
        public void SetColor(string property, Color color) => _colors[property] = color;
    }

    public sealed class Renderer : Component
    {
        /// <summary>
        /// The materials getter hands back this array itself, so changing an element changes the
        /// renderer. Unity's getter returns a new array on each call.
        /// </summary>
        private Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        /// <summary>Unity gives the renderer its own copies of its materials, as here.</summary>
        public Material[] materials { get => _materials; set => _materials = value; }
        internal override Component Clone()
        {
            var copy = (Renderer)base.Clone();
            copy._materials = _materials.Select(m => new Material(m)).ToArray();
            return copy;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) => Seconds = seconds;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public sealed class RectMask2D : MonoBehaviour { }
}

namespace Il2CppTMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516 }

    public sealed class TextMeshProUGUI : Graphic
    {
        private string _text = "";
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; }

        /// <summary>A text shown on the HUD; each change that the player can read is printed.</summary>
        public string text
        {
            get => _text;
            set
            {
                if (value != _text && !string.IsNullOrEmpty(value)) Output.Write($"[HUD] {name} : « {value} »");
                _text = value ?? "";
            }
        }
    }
}
