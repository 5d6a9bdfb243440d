// Stand-in for Unity (UnityEngine): objects, components, messages, coroutines and the screen, kept
// in plain in-memory state and driven by Program's frame loop. No rendering or physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>
        /// Destruction happens at once, children and components included, where Unity defers
        /// Destroy to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject) gameObject.DestroyAll();
            else if (obj is Component component) component.DestroyComponent();
            obj.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Component => GameObject.Live<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        /// <summary>
        /// Unity's constructor takes a name and component types; the parent and active arguments
        /// exist only in this stub.
        /// </summary>
        public GameObject(string name, Transform parent = null, bool active = true)
        {
            this.name = name;
            _active = active;
            transform = new Transform { gameObject = this };
            transform.SetParent(parent);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _active) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) ActiveChanged(!was);
        }

        private void ActiveChanged(bool now)
        {
            foreach (Component component in _components.ToArray())
            {
                if (!(component is Behaviour behaviour)) continue;
                // OnEnable is never sent on activation, only Awake the first time, unlike Unity,
                // which sends OnEnable each time a behaviour becomes active.
                if (now) behaviour.Wake();
                else
                {
                    ((behaviour as MonoBehaviour)?.Coroutines)?.Clear();
                    behaviour.Send("OnDisable");
                }
            }
            foreach (Transform child in transform)
                if (child.gameObject._active) child.gameObject.ActiveChanged(now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => _components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>()
        {
            if (!activeInHierarchy) return new T[0];
            IEnumerable<T> found = _components.Where(c => !c.destroyed).OfType<T>();
            foreach (Transform child in transform) found = found.Concat(child.gameObject.GetComponentsInChildren<T>());
            return found.ToArray();
        }

        internal static IEnumerable<T> Live<T>() =>
            All.Where(o => o.activeInHierarchy).SelectMany(o => o._components)
               .Where(c => !c.destroyed).OfType<T>().ToList();

        internal void DestroyAll()
        {
            foreach (Transform child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (Component component in _components.ToArray()) Destroy(component);
            transform.parent?.children.Remove(transform);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        internal virtual void DestroyComponent() { }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool awoken, started;

        public bool isActiveAndEnabled => !destroyed && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        internal override void DestroyComponent()
        {
            if (isActiveAndEnabled) Send("OnDisable");
            if (awoken) Send("OnDestroy");
        }

        // Messages are found on private or public methods, on the type or its bases, as Unity does.
        // An exception is logged and ends only that call.
        internal object Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    return method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                    return null;
                }
            }
            return null;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Stack<IEnumerator>> Coroutines = new List<Stack<IEnumerator>>();

        // Runs at once to its first yield, then once a frame; a yielded IEnumerator runs to its end
        // first, and its caller resumes on the next frame.
        public void StartCoroutine(IEnumerator routine)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Step(stack)) Coroutines.Add(stack);
        }

        public void StopAllCoroutines() => Coroutines.Clear();

        internal void Frame()
        {
            if (!started)
            {
                started = true;
                if (Send("Start") is IEnumerator start) StartCoroutine(start);
            }
            if (isActiveAndEnabled) Send("Update");
            foreach (Stack<IEnumerator> stack in Coroutines.ToArray())
                if (isActiveAndEnabled && Coroutines.Contains(stack) && !Step(stack)) Coroutines.Remove(stack);
        }

        private static bool Step(Stack<IEnumerator> stack)
        {
            try
            {
                while (stack.Peek().MoveNext())
                {
                    if (!(stack.Peek().Current is IEnumerator nested)) return true;
                    stack.Push(nested);
                }
                stack.Pop();
                return stack.Count > 0;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }
    }

    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;
        public object Current => null;
        public bool MoveNext() => Time.realtimeSinceStartup < _until;
        public void Reset() { }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public Vector3 normalized
        {
            get
            {
                float length = (float)Math.Sqrt(x * x + y * y + z * z);
                // Any nonzero length is normalized here, where Unity already returns the zero
                // vector below a small magnitude.
                return length > 0f ? new Vector3(x / length, y / length, z / length) : new Vector3();
            }
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 position, velocity;
        public float angularVelocity;
    }

    public static class Mathf
    {
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when Time is first used, not at program start as in Unity.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        /// <summary>
        /// Reports a fixed text, not the engine's version as Unity does.
        /// </summary>
        public static string unityVersion => "stand-in";
        internal static int? QuitCode;
        /// <summary>
        /// Quitting only records the exit code; Unity ends the application.
        /// </summary>
        public static void Quit(int exitCode) => QuitCode = exitCode;
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public struct Resolution
    {
        public int width, height;
    }

    public enum FullScreenMode { FullScreenWindow, Windowed }

    // One display of 1920x1080; a resolution asked for applies at once.
    public static class Screen
    {
        /// <summary>
        /// width and height read 0 until SetResolution is called, where Unity reports the window's
        /// size from the start.
        /// </summary>
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; private set; }
        public static bool fullScreen => fullScreenMode != FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 }, currentResolution,
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) =>
            Apply(width, height, fullscreenMode);

        // Applied directly, not through the other overload, as each is a separate call to patch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetResolution(int width, int height, bool fullscreen) =>
            Apply(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);

        private static void Apply(int width, int height, FullScreenMode mode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = mode;
        }
    }

    // The stand-in's OS fonts, "Arial" and "Segoe UI", hold Latin and Cyrillic.
    public class Font : Object
    {
        internal Func<char, bool> Has = c => false;

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font font = new Font { name = string.Join(",", fontnames) };
            if (fontnames.Any(n => n == "Arial" || n == "Segoe UI"))
                font.Has = c => c >= '\u0020' && c <= '\u024F' || c >= '\u0400' && c <= '\u04FF';
            return font;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private static readonly HashSet<int> Loaded = new HashSet<int>();
        private static int _next;
        private int _handle;
        public bool isLoaded => Loaded.Contains(_handle);

        internal static Scene Load()
        {
            Scene scene = new Scene { _handle = ++_next };
            Loaded.Add(scene._handle);
            return scene;
        }

        internal void Unload() => Loaded.Remove(_handle);
    }
}
