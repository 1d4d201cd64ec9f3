// Stand-in for the Unity engine: objects, game objects, components and the transform hierarchy.
// It holds only what the plug-in and the host's example call, and does that work in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        // Every object not yet destroyed, in creation order; Resources and the frame runner read it.
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _instanceId;
        private bool _destroyed;

        public Object()
        {
            // Objects made at run time get negative ids, as in the engine.
            _instanceId = --_lastInstanceId;
            Live.Add(this);
        }

        public string name { get; set; } = string.Empty;

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// Destroys at once, unlike Unity, which puts off the actual destruction until after the
        /// current update loop, so there the object can still be used for the rest of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.Release();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject root = target as GameObject ?? (target as Component)?.gameObject;
            if (root != null)
            {
                root.KeepOnSceneLoad = true;
            }
        }

        internal virtual void Release()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a._destroyed;
            bool bGone = b is null || b._destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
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
            return _instanceId;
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

        internal override void Release()
        {
            base.Release();
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled only sets the flag here; Unity also calls OnEnable or OnDisable on the
        /// behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnSceneLoad;
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform among the components takes the place of the plain Transform.
            Type transformType = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components)
            {
                if (type != transformType)
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; in Unity, activating or deactivating also calls OnEnable or
        /// OnDisable on the object's behaviours and its active children's.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        // Awake runs at once, as the engine does for an active object.
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }

        internal override void Release()
        {
            base.Release();
            foreach (Component component in Components.ToArray())
            {
                component.Release();
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.Release();
            }
            transform.parent?.Children.Remove(transform);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        // Kept for the callers; the stand-in places objects without rotating them.
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                Vector3 scale = parent == null ? Vector3.one : parent.lossyScale;
                Vector3 offset = parent == null ? value : value - parent.position;
                localPosition = new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
            }
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The edges relative to the anchors; setting one moves that edge only.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }

        // The size stretches with the parent's between the anchors, as the engine lays it out.
        public Rect rect
        {
            get
            {
                Rect parentRect = parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, 0f, 0f);
                float width = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentRect.width;
                float height = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentRect.height;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.Live.FindAll(type.IsInstanceOfType).ToArray();
        }
    }
}
