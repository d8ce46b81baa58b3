// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Rendering): the objects,
// components and services that the plug-in, the example and the tests use, doing their work in plain
// C#. Not the real engine: nothing is drawn; a host reads what would be on the screen through
// Object.FindObjectsOfType. Engine, at the end, is the host program's side: it runs frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private int _instanceId = --_nextInstanceId;
        private string _name = "";
        internal bool Destroyed;

        public string name
        {
            get { return this is Component component ? component.gameObject.name : _name; }
            set { if (this is Component component) component.gameObject.name = value; else _name = value; }
        }

        public int GetInstanceID() => _instanceId;

        /// <summary>Destroys the object at the end of the frame, calling OnDestroy on its behaviours.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.PendingDestroy.Add(obj);
        }

        /// <summary>
        /// The body is empty, so nothing is kept apart from scene loads here, whereas in Unity the
        /// object and its hierarchy survive the loading of a new scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Clones a GameObject with its components and children under a parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject clone = original.Clone();
            clone.transform.SetParent(parent, false);
            clone.SendAwake();
            return clone;
        }

        /// <summary>Live components of type T on active GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Live.Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<T>().ToArray();

        internal Object MemberwiseCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy._instanceId = --_nextInstanceId;
            return copy;
        }

        /// <summary>Like the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _instanceId;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform(), false);
            Engine.Live.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        private GameObject() { }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, with no OnEnable or OnDisable sent as Unity sends them, and
        /// Behaviour.enabled likewise sends nothing when set.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        /// <summary>Adds a component and, as the engine does, calls its Awake at once.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Add(component, true);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return null;
            T own = GetComponent<T>();
            return own != null ? own : transform.Children
                .Select(child => child.gameObject.GetComponentInChildren<T>(includeInactive))
                .FirstOrDefault(found => found != null);
        }

        private void Add(Component component, bool awake)
        {
            component.Owner = this;
            Components.Add(component);
            // Awake is sent at once even when the GameObject is inactive, whereas Unity holds it
            // back until the object first becomes active.
            if (awake) Engine.Send(component, "Awake");
        }

        internal GameObject Clone()
        {
            var clone = new GameObject { name = name, _activeSelf = _activeSelf };
            foreach (Component component in Components)
            {
                // The copy is shallow, so a field that refers to another object inside the cloned
                // hierarchy still points at the original, whereas Unity's Instantiate remaps such
                // references to the new copies.
                var copy = (Component)component.MemberwiseCopy();
                copy.Owner = clone;
                if (copy is Transform t) t.ResetHierarchy();
                clone.Components.Add(copy);
            }
            Engine.Live.Add(clone);
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Clone().transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        internal void SendAwake()
        {
            // Every component of the clone and of all its children gets Awake, active or not,
            // where Unity skips inactive objects until they are activated.
            foreach (Component component in Components.ToList()) Engine.Send(component, "Awake");
            foreach (Transform child in transform.Children.ToList()) child.gameObject.SendAwake();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public T GetComponent<T>() => Owner.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>The engine calls its Awake, Update, LateUpdate and OnDestroy methods, whatever their access.</summary>
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        private Vector3 LossyScale => _parent == null ? localScale : Vector3.Scale(_parent.LossyScale, localScale);

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.LossyScale, localPosition); }
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                Vector3 scale = _parent.LossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                rotation = worldRotation;
            }
        }

        internal void ResetHierarchy()
        {
            Children = new List<Transform>();
            _parent = null;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>
    /// Camera.main here is the first active, enabled camera found, with no tag check, whereas Unity
    /// looks for an enabled camera tagged MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first live, active and enabled camera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);

        /// <summary>Perspective projection onto Screen.width by Screen.height pixels, origin at the
        /// bottom left; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = (float)Math.Tan(fieldOfView * Math.PI / 360.0) * local.z;
            float halfWidth = halfHeight * Screen.width / Screen.height;
            return new Vector3(
                (local.x / halfWidth + 1f) * 0.5f * Screen.width,
                (local.y / halfHeight + 1f) * 0.5f * Screen.height,
                local.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public void SetAlpha(float alpha) => _alpha = alpha;
        public float GetAlpha() => _alpha;
    }

    public class Material : Object { }

    public static class Screen
    {
        /// <summary>
        /// Both sizes are settable and start at 1920 by 1080, unlike Unity, where they are
        /// read-only and follow the game window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, F8 = 289 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>True during the one frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = Source.NextDouble() * 2.0 * Math.PI;
                double radius = Math.Sqrt(Source.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }

    /// <summary>
    /// The host program's side of the engine: runs frames, presses keys, and clears the scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly KeyCode[] NoKeys = new KeyCode[0];
        private static KeyCode[] _nextKeys = NoKeys;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Holds a key down for the next frame only.</summary>
        public static void PressKey(KeyCode key) => _nextKeys = _nextKeys.Append(key).ToArray();

        /// <summary>One frame: time advances, then Update and LateUpdate run on every active and
        /// enabled behaviour, then the frame's Destroy calls are carried out.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.Down.Clear();
            Input.Down.UnionWith(_nextKeys);
            _nextKeys = NoKeys;
            // Only Update and LateUpdate are sent each frame, so Start, OnEnable and FixedUpdate,
            // which Unity also calls, never run under this stub.
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Live.ToList().SelectMany(go => go.Components).OfType<MonoBehaviour>().ToList())
                {
                    if (behaviour != null && behaviour.isActiveAndEnabled) Send(behaviour, message);
                }
            }
            Input.Down.Clear();
            CarryOutDestroys();
        }

        /// <summary>Destroys every object at once and sets time back to zero.</summary>
        public static void Reset()
        {
            PendingDestroy.AddRange(Live);
            CarryOutDestroys();
            Time.time = Time.unscaledTime = 0f;
            Time.frameCount = 0;
            _nextKeys = NoKeys;
        }

        private static void CarryOutDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (obj is GameObject go) DestroyGameObject(go);
                else if (obj is Component c && !c.Destroyed) DestroyComponent(c);
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.Destroyed) return;
            foreach (Transform child in go.transform.Children.ToList()) DestroyGameObject(child.gameObject);
            foreach (Component component in go.Components.ToList()) DestroyComponent(component);
            go.transform.SetParent(null, false);
            go.Destroyed = true;
            Live.Remove(go);
        }

        private static void DestroyComponent(Component component)
        {
            Send(component, "OnDestroy");
            component.Destroyed = true;
            if (!(component is Transform)) component.gameObject.Components.Remove(component);
        }

        internal static void Send(Component component, string message)
        {
            if (!(component is MonoBehaviour)) return;
            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The plug-in imports this namespace but uses none of its types.</summary>
    internal static class NamespaceInUse { }
}
