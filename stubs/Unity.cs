// Stand-in for the Unity engine, which is not rebuilt here: only the members that App.cs and the
// start call, doing their work plainly (objects, components, frames, coroutines, PlayerPrefs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: the scene's objects, its frames and messages.</summary>
    public static class Engine
    {
        public static readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>What the stand-ins played or showed, for the host to print.</summary>
        public static readonly List<string> log = new List<string>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();

        /// <summary>One frame: time moves on, Update runs, tweens advance, waiting routines resume.</summary>
        public static void Frame(float step)
        {
            Time.deltaTime = step;
            Time.time += step;
            foreach (var b in behaviours.ToArray())
            {
                // Unity also calls Start before a behaviour's first Update and skips disabled
                // behaviours; this stub sends only Update, to each behaviour whose object is
                // active.
                if (b.gameObject.activeInHierarchy) { b.Message("Update"); }
            }
            DG.Tweening.DOTween.Step(step);
            foreach (var c in routines.ToArray())
            {
                if (!c.done && c.ready()) { c.Step(); }
            }
            routines.RemoveAll(c => c.done);
        }

        /// <summary>Calls the method of that name, if it has one, on every behaviour of the scene.</summary>
        public static void Send(string message)
        {
            foreach (var b in behaviours.ToArray()) { b.Message(message); }
        }

        /// <summary>Drops the scene: its objects, behaviours, routines and tweens.</summary>
        public static void Clear()
        {
            objects.Clear();
            behaviours.Clear();
            routines.Clear();
            DG.Tweening.DOTween.Clear();
        }
    }

    public class Object
    {
        public string name;

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only components can be copied here; Unity's Instantiate also takes a GameObject, and
            // it sends Awake to the copy's behaviours, which this does not.
            var copy = ((Component)(object)original).gameObject.Clone();
            return (T)(object)copy.GetComponent(original.GetType());
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            // Every object gets a RectTransform here, where Unity gives a plain Transform to
            // objects that are not UI.
            AddComponent(typeof(RectTransform));
        }

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform { get; private set; }

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type));
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        Component Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t) { transform = t; }
            if (component is MonoBehaviour b) { Engine.behaviours.Add(b); }
            components.Add(component);
            return component;
        }

        /// <summary>A copy with its own components and copies of its children.</summary>
        internal GameObject Clone()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.components.Clear();
            foreach (var c in components) { copy.Attach(c.Copy()); }
            foreach (var child in transform.children) { child.gameObject.Clone().transform.SetParent(copy.transform); }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine at once up to its first yield; frames resume it after that.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Engine.routines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) { routine.done = true; }

        internal void Message(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method != null) { ((Action)Delegate.CreateDelegate(typeof(Action), this, method))(); }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator routine;
        internal bool done;
        /// <summary>The test of what the routine waits for, run once a frame.</summary>
        internal Func<bool> ready;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        internal void Step()
        {
            if (done || !routine.MoveNext()) { done = true; return; }
            var wait = routine.Current;
            if (wait is WaitForSeconds seconds)
            {
                var end = Time.time + seconds.seconds;
                ready = () => Time.time >= end;
            }
            else if (wait is CustomYieldInstruction custom) { ready = () => !custom.keepWaiting; }
            else if (wait is Coroutine other) { ready = () => other.done; }
            else { ready = () => true; }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Matches direct children only; Unity's Find also takes a path with slashes.
        /// </summary>
        public Transform Find(string n) => children.Find(c => c.gameObject.name == n);

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            // A null parent is not handled here; in Unity, SetParent(null) moves the transform to
            // the scene root.
            p.children.Add(this);
        }

        internal override Component Copy()
        {
            var copy = (Transform)base.Copy();
            copy.children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition => new Vector2(localPosition.x, localPosition.y);
        public Vector2 sizeDelta { get; set; }
    }

    public class Sprite : Object { }

    public class AudioClip : Object { }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
    }

    public class Camera : Component
    {
        /// <summary>
        /// main is simply the last camera constructed here; Unity's Camera.main looks for an
        /// enabled camera tagged MainCamera.
        /// </summary>
        public Camera() { main = this; }
        public static Camera main { get; private set; }
    }

    public class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true here after Play, as no clip ever ends; in Unity it turns false once
        /// a clip that does not loop finishes.
        /// </summary>
        public void Play() { isPlaying = true; Engine.log.Add("music " + clip.name); }
        public void Pause() { isPlaying = false; Engine.log.Add("music paused"); }
        public void UnPause() { isPlaying = true; Engine.log.Add("music resumed"); }
        public void PlayOneShot(AudioClip oneShot) { Engine.log.Add("sound " + oneShot.name); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color red => new Color(1, 0, 0, 1);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// max is never returned here, while Unity's float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    /// <summary>Whole numbers by key, kept in a file that Save writes and a next start reads.</summary>
    public static class PlayerPrefs
    {
        static string file = "PlayerPrefs.txt";
        static Dictionary<string, int> values;

        /// <summary>The save file; setting it makes the next read load that file.</summary>
        public static string path
        {
            get => file;
            set { file = value; values = null; }
        }

        static Dictionary<string, int> Values => values ??= File.Exists(file)
            ? File.ReadAllLines(file).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void DeleteAll() { Values.Clear(); }
        public static void Save() { File.WriteAllLines(file, Values.Select(p => p.Key + "=" + p.Value)); }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>How each scene is built and woken; the host registers them.</summary>
        public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();

        public static void LoadScene(string sceneName)
        {
            Engine.Clear();
            // The scene is built at once here; Unity's LoadScene finishes on the next frame.
            scenes[sceneName]();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (var l in listeners.ToArray()) { l(); } }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        /// <summary>The placeholder art has no pixel size, so the rect keeps the size it has.</summary>
        public void SetNativeSize() { }
    }

    public class Button : EventSystems.UIBehaviour
    {
        public Events.UnityEvent onClick { get; private set; } = new Events.UnityEvent();

        internal override Component Copy()
        {
            var copy = (Button)base.Copy();
            copy.onClick = new Events.UnityEvent();
            return copy;
        }
    }
}
