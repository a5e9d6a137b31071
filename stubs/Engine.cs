// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI and TMPro), which cannot be had here: a plain
// object model with a registry of live objects and a frame loop, and no renderer. It holds only the members
// that the plug-in, its patches, the other stand-ins, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private bool _destroyed;

        public Object()
        {
            s_live.Add(this);
        }

        /// <summary>
        /// Destruction happens at once here, running OnDestroy and removing the object before
        /// Destroy returns, while Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.OnDestroyed();
        }

        protected virtual void OnDestroyed()
        {
            _destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>
        /// Live objects of type T; components of inactive GameObjects are left out, as the engine does.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return s_live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public string name;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform)) AddComponent(t);
            }
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable runs here, unlike Unity, which calls them on the
            // GameObject's behaviours when its state changes.
            _active = value;
        }

        /// <summary>
        /// Adds the component and runs its Awake at once.
        /// </summary>
        private Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            // Awake runs even when the GameObject is inactive, while Unity waits until the
            // GameObject becomes active.
            Engine.Call(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void Remove(Component c)
        {
            _components.Remove(c);
        }

        protected override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in _components.ToArray()) Destroy(c);
            transform.SetParent(null);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }

        protected override void OnDestroyed()
        {
            Engine.Call(this, "OnDestroy");
            gameObject.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored and position is always a world position that a parent
            // never moves, unlike Unity, where a child follows its parent.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Walks the children by a slash-separated path of names.
        /// </summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot;
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public class Rigidbody : Component
    {
        public Vector3 position;
        public Vector3 linearVelocity;
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public enum FindObjectsSortMode { None }

    public enum CursorLockMode { None, Locked }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Escape }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        /// <summary>
        /// The comparison is exact here; Unity's operator counts vectors that differ by a tiny
        /// amount as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    /// <summary>
    /// The keyboard: Press and Release stand in for the player's keys, and a press or release counts as
    /// "down" or "up" until the frame ends.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

        public static void Press(KeyCode key)
        {
            if (s_held.Add(key)) s_down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (s_held.Remove(key)) s_up.Add(key);
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
        }
    }

    /// <summary>
    /// The engine's frame loop: advances Time, calls Update then LateUpdate on the active behaviours and
    /// ends the frame's key presses.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 30f;

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Frame();
        }

        public static void Frame()
        {
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            // Only Update and LateUpdate are called; Start, FixedUpdate and OnEnable never run in
            // this stub, unlike in Unity.
            MonoBehaviour[] behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (MonoBehaviour b in behaviours)
            {
                if (b != null && b.gameObject.activeInHierarchy) Call(b, "Update");
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b != null && b.gameObject.activeInHierarchy) Call(b, "LateUpdate");
            }
            Input.EndFrame();
        }

        internal static void Call(Object target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try
                    {
                        // An exception from Update or LateUpdate leaves Frame at once, skipping
                        // the remaining behaviours and Input.EndFrame; Unity logs such an
                        // exception and goes on with the other behaviours.
                        m.Invoke(target, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect;
    }

    public struct ColorBlock
    {
    }

    public class Button : MonoBehaviour
    {
        public Graphic targetGraphic;
        public ColorBlock colors;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>
        /// A click runs the listeners in the order they were added.
        /// </summary>
        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();

            public void AddListener(Action call)
            {
                _listeners.Add(call);
            }

            public void Invoke()
            {
                foreach (Action call in _listeners.ToArray()) call();
            }
        }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public enum TextAlignmentOptions { Left, Center }

    public enum TextWrappingModes { Normal, PreserveWhitespace }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public bool richText;
        public FontStyles fontStyle;
        public string text;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
