// Stand-in for Unity's scene objects: objects, game objects, components and transforms, held in
// memory. Destroy is carried out by PlayerLoop at the end of the frame, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";

        public int GetInstanceID() => id;

        // As in Unity, a destroyed object compares equal to null.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) { if (!Dead(obj)) PlayerLoop.pendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) obj.DoDestroy(); }
        internal virtual void DoDestroy() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        /// <summary>
        /// Only types that override Clone can be instantiated in this stub; anything else throws
        /// NotSupportedException, whereas Unity's Instantiate copies any object.
        /// </summary>
        internal virtual Object Clone() => throw new NotSupportedException("Instantiate " + GetType().Name);
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, while Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoop.Register(mb);
            return c;
        }

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;
        public Component GetComponent(Type type) => components.Find(c => type.IsInstanceOfType(c) && !c.destroyed);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t && !c.destroyed) found.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, found, includeInactive);
        }

        internal override void DoDestroy()
        {
            base.DoDestroy();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DoDestroy();
            foreach (Component c in components.ToArray()) c.DoDestroy();
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal override void DoDestroy()
        {
            base.DoDestroy();
            gameObject.components.Remove(this);
            PlayerLoop.Send(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
        /// <summary>
        /// Only a direct child with exactly this name matches, whereas Unity's Find also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string childName) => children.Find(c => c.name == childName);

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// This stub has no scale, so points move by rotation and position alone, whereas Unity's
        /// TransformPoint also applies the transform's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        // Set by the host: screen pixels, origin at the bottom left.
        public static Vector3 mousePosition { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080, whereas Unity reports the current screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// The address is only printed, whereas Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[LOG] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[WRN] " + message);
        public static void LogError(object message) => Console.WriteLine("[ERR] " + message);
    }
}
