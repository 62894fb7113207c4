/*
 * Stand-in for the Unity engine's object model: game objects with a transform hierarchy,
 * components created by type, behaviours whose messages the player loop (Host) sends, and
 * destruction deferred to the end of the frame, after which an object compares equal to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> doomed = new List<Object>();
        internal bool destroyed;

        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            // The instantiateInWorldSpace flag is ignored, and Clone always parents the copy with
            // worldPositionStays false. This stub's SetParent ignores that flag too, so the copy
            // keeps its local values, unlike Unity, where true keeps the original's world
            // position.
            return original.Clone(parent);
        }

        public static void Destroy(Object target)
        {
            if (target != null) doomed.Add(target);
        }

        /// <summary>
        /// An empty body, unlike Unity, which marks the target's root object to survive scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // End of frame: destroyed objects go, including those that OnDestroy destroys in turn.
        internal static void Flush()
        {
            while (doomed.Count > 0)
            {
                Object target = doomed[0];
                doomed.RemoveAt(0);
                target.Kill();
            }
        }

        internal virtual void Kill() { destroyed = true; }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            return Attach((Component)Activator.CreateInstance(type, true));
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            // Awake is sent at once, even when the object or one of its parents is inactive,
            // unlike Unity, which holds Awake back until the object becomes active.
            if (component is MonoBehaviour behaviour) behaviour.Start();
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        // A copy of this object, its components' fields and its children, under parent.
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { active = active };
            copy.components.Clear();
            foreach (Component component in components) copy.Attach(component.Copy());
            copy.transform = copy.GetComponent<Transform>();
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            base.Kill();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            foreach (Component component in components) component.Kill();
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual Component Copy() { return (Component)MemberwiseClone(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    // Awake, Update, OnGUI and OnDestroy are found by name, public or not, as the engine does.
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        internal void Start()
        {
            live.Add(this);
            Send("Awake");
        }

        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException error) { Console.Error.WriteLine(error.InnerException); }
        }

        internal override void Kill()
        {
            base.Kill();
            live.Remove(this);
            Send("OnDestroy");
        }
    }

    // World space is screen space, in pixels from the bottom left; there is no rotation.
    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Transform parent => parentTransform;

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept as it was, unlike Unity, where
        /// true changes the local values so that the world position stays.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
        }

        public void SetAsFirstSibling() { parentTransform?.children.Remove(this); parentTransform?.children.Insert(0, this); }
        public void SetAsLastSibling() { parentTransform?.children.Remove(this); parentTransform?.children.Add(this); }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point) { return position + Vector3.Scale(lossyScale, point); }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale, offset = point - position;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }

        internal override Component Copy()
        {
            var copy = (Transform)base.Copy();
            copy.parentTransform = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// The anchors, offsets and anchoredPosition only store values here, since neither rect nor
        /// position reads them, unlike Unity, where they set the rectangle's size and place.
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        // Overlay canvases only: the camera is not used.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Rect local = rect.rect;
            Vector3 low = rect.TransformPoint(new Vector2(local.x, local.y));
            Vector3 high = rect.TransformPoint(new Vector2(local.x + local.width, local.y + local.height));
            return screenPoint.x >= low.x && screenPoint.x <= high.x && screenPoint.y >= low.y && screenPoint.y <= high.y;
        }
    }
}
