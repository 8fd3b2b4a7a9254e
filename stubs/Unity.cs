// Stand-in for Unity's object model (UnityEngine, UnityEngine.UI, TMPro): a real GameObject/Component
// hierarchy with Unity's messages and bool/== semantics, and a frame step the host calls. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed, dying;
        public string name { get; set; }
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        /// <summary>
        /// Two distinct destroyed objects compare equal here. Unity compares two non-null
        /// references by instance id, so they differ there; only null or a destroyed object tested
        /// against null counts as equal.
        /// </summary>
        public static bool operator ==(Object a, Object b) => (!a && !b) || ReferenceEquals(a, b) && a;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Destruction happens at once here: OnDisable and OnDestroy run, and the object tests
        /// false right after. Unity's Destroy takes effect only after the current Update loop.
        /// </summary>
        public static void Destroy(Object target) { if (!target || target.dying) return; target.dying = true; target.OnDestroyed(); target.destroyed = true; }
        internal virtual void OnDestroyed() { }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Component.live.OfType<T>().Where(c => includeInactive || (c as Component).gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Awake and OnEnable run here through Behaviour.Start's Toggle, but no Start message is
        /// ever sent to scripts. Unity calls Start before a script's first Update.
        /// </summary>
        public Component AddComponent(Type type) { Component c = (Component)Activator.CreateInstance(type, true); Attach(c); c.Start(); return c; }
        void Attach(Component c) { c.gameObject = this; components.Add(c); Component.live.Add(c); }
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            foreach (Behaviour b in transform.Self().OfType<Behaviour>().ToArray()) b.Toggle();
        }
        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in components.ToArray()) Destroy(c);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> live = new List<Component>();
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default(T);
        }
        internal virtual void Start() { }
        internal override void OnDestroyed() { live.Remove(this); gameObject.components.Remove(this); }
        internal static void Send(object target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        bool enabledSelf = true, running, awake;
        public bool enabled { get => enabledSelf; set { enabledSelf = value; Toggle(); } }
        public bool isActiveAndEnabled => running;
        internal override void Start() => Toggle();
        internal void Toggle()
        {
            bool now = this && enabledSelf && gameObject.activeInHierarchy;
            if (now && !awake) { awake = true; Send(this, "Awake"); }
            if (!this || now == running) return;
            running = now; Send(this, now ? "OnEnable" : "OnDisable");
        }
        internal override void OnDestroyed()
        {
            if (running) { running = false; Send(this, "OnDisable"); }
            if (awake) Send(this, "OnDestroy");
            base.OnDestroyed();
        }
    }

    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (parent) parent.children.Remove(this);
            parent = value; if (value) value.children.Add(this);
            foreach (Behaviour b in Self().OfType<Behaviour>().ToArray()) b.Toggle();
        }
        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;
        public void SetAsLastSibling() { if (parent) { parent.children.Remove(this); parent.children.Add(this); } }
        internal IEnumerable<Component> Self() => gameObject.components.Concat(children.SelectMany(c => c.Self()));
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    /// <summary>Unity's clock, advanced by StandInLoop.Frame.</summary>
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Stand-in only: the host runs one frame: Update, then LateUpdate, on every enabled behaviour; then time advances.</summary>
    public static class StandInLoop
    {
        public static void Frame(float seconds = 1f / 60f)
        {
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (Behaviour b in Component.live.OfType<Behaviour>().ToArray()) if (b && b.isActiveAndEnabled) Component.Send(b, message);
            Time.frameCount++; Time.unscaledTime += seconds;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Ray { }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color; public bool raycastTarget = true; }
    public class Image : Graphic { }
    public class LayoutElement : MonoBehaviour { public bool ignoreLayout; public float minHeight, preferredHeight, flexibleWidth; }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, MidlineRight }
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize, fontSizeMax, fontSizeMin;
        public bool enableAutoSizing, enableWordWrapping, richText;
        public TextAlignmentOptions alignment;
    }
}
