// Stand-in for the Unity engine: the UnityEngine members that the scripts call, run under plain .NET.
// The renderer is not rebuilt: a camera fills its target with light grey and nothing is drawn.
// EngineHost is the host's side, not Unity API: the start and the tests call it to drive frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SkiaSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        /// <summary>
        /// The clone gets copies of the components but no child objects, unlike Unity, which clones
        /// the whole hierarchy under the original.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.SetActive(false);
            clone.components.Clear();
            foreach (Component component in original.components)
            {
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                copy.awoken = false;
                clone.components.Add(copy);
            }
            clone.transform.children = new List<Transform>();
            clone.transform.parent = parent;
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Destruction here takes effect at once, so the object compares equal to null straight
        /// away; Unity delays Destroy until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component component in go.components) Destroy(component);
                go.transform.parent = null;
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            if (component is Transform replacement && components.Count > 0)
            {
                replacement.parent = transform.parent;
                transform.parent = null;
                components[0] = replacement;
            }
            else components.Add(component);
            if (activeSelf) component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (Component component in components.ToList()) component.Wake();
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Unity returns a Coroutine and also stops routines when the object is deactivated; here
        /// nothing is returned, and a routine stops only when its owner is destroyed and resumes
        /// once per RunFrame call.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => EngineHost.Start(this, routine);
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        /// <summary>
        /// The rect is centred on the object and sized by sizeDelta alone; in Unity it also depends
        /// on anchors and pivot.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;

        public void Render() => targetTexture?.pixels.Erase(new SKColor(0xEE, 0xEE, 0xEE));
    }

    public class RenderTexture : Object
    {
        internal readonly SKBitmap pixels;
        public static RenderTexture active;
        public int width => pixels.Width;
        public int height => pixels.Height;

        public RenderTexture(int width, int height, int depth) => pixels = new SKBitmap(width, height);
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        private readonly SKBitmap pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => pixels = new SKBitmap(width, height);

        public void ReadPixels(Rect source, int destX, int destY)
        {
            using var canvas = new SKCanvas(pixels);
            canvas.DrawBitmap(RenderTexture.active.pixels, SKRect.Create(source.x, source.y, source.width, source.height),
                SKRect.Create(destX, destY, source.width, source.height));
        }

        /// <summary>
        /// Apply does nothing here; in Unity it uploads the pixels to the GPU, while here
        /// ReadPixels already draws into the bitmap that EncodeToPNG reads.
        /// </summary>
        public void Apply() { }

        public byte[] EncodeToPNG() => pixels.Encode(SKEncodedImageFormat.Png, 100)?.ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// Unity gives a per-user folder; here it is a folder next to the program, created on each
        /// read.
        /// </summary>
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(dataPath, "PersistentData")).FullName;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float seconds;
        private Stopwatch watch;
        public WaitForSecondsRealtime(float time) => seconds = time;
        public override bool keepWaiting => (watch ??= Stopwatch.StartNew()).Elapsed.TotalSeconds < seconds;
    }

    public class WaitForEndOfFrame { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }

    /// <summary>The host's side: runs the player loop that Unity would run.</summary>
    public static class EngineHost
    {
        private static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> routines = new List<(MonoBehaviour, Stack<IEnumerator>)>();

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            var entry = (owner, new Stack<IEnumerator>(new[] { routine }));
            if (Step(entry)) routines.Add(entry);
        }

        // Runs a coroutine up to its next yield; false once it has ended.
        private static bool Step((MonoBehaviour owner, Stack<IEnumerator> stack) routine)
        {
            try
            {
                while (routine.stack.Count > 0 && routine.owner != null)
                {
                    IEnumerator top = routine.stack.Peek();
                    if (!top.MoveNext()) routine.stack.Pop();
                    else if (top.Current is IEnumerator nested) routine.stack.Push(nested);
                    else return true;
                }
            }
            catch (Exception error)
            {
                Debug.LogError(error);
            }
            return false;
        }

        public static void RunFrame()
        {
            foreach (var routine in routines.ToArray())
                if (!Step(routine)) routines.Remove(routine);
        }

        public static bool RunUntil(Func<bool> done, double seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                RunFrame();
                Thread.Sleep(5);
            }
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
    }
}
