// Stand-in for UnityEngine, the game's engine (a host, not to be had here): objects, a transform
// hierarchy and components, with the clock and key input moved by PlayerLoop, the stand-in's own
// frame loop that the host runs.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public string name;

        public static implicit operator bool(Object o) => o is not null;

        // The copy's components, children and its avatar's hair meshes are new objects.
        public static GameObject Instantiate(GameObject original) => original.Clone(null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        // Searches this object first, then its children depth first.
        public T GetComponentInChildren<T>()
        {
            foreach (var c in _components) if (c is T found) return found;
            foreach (var child in transform.children)
                if (child.gameObject.GetComponentInChildren<T>() is T found) return found;
            return default;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name);
            copy.transform.localScale = transform.localScale;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.parent = parent;
            foreach (var c in _components) copy._components.Add(c.CloneTo(copy));
            foreach (var child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal virtual Component CloneTo(GameObject owner)
        {
            var copy = (Component)Copy();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;
        public Vector3 localScale = Vector3.one;
        public Vector3 localPosition;

        // Local values are kept as they are when the parent changes.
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

        public Vector3 lossyScale
        {
            get
            {
                if (!parent) return localScale;
                var p = parent.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }
    }

    public class SkinnedMeshRenderer : Component
    {
        public bool enabled = true;
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float d) => new(v.x * d, v.y * d, v.z * d);
    }

    public record struct Color(float r, float g, float b)
    {
        public static Color cyan => new(0f, 1f, 1f);
        public static Color green => new(0f, 1f, 0f);
        public static Color white => new(1f, 1f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
    }

    public static class Mathf
    {
        public static float Round(float f) => MathF.Round(f);
        public static float Abs(float f) => MathF.Abs(f);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode { F12 = 293 }

    public static class Input
    {
        internal static KeyCode? down;
        public static bool GetKeyDown(KeyCode key) => down == key;
    }

    // Not a Unity type: the frame loop that drives this stand-in.
    public static class PlayerLoop
    {
        private static readonly Queue<Action> _posted = new();

        // Runs at the start of the next frame, as a finished asset load's callback does.
        public static void Post(Action work) => _posted.Enqueue(work);

        // Holds the key down for the next frame.
        public static void Press(KeyCode key) => Input.down = key;

        // One frame at 60 a second: the clock moves, posted work runs, then the frame's update.
        public static void Frame(Action update)
        {
            Time.realtimeSinceStartup += 1f / 60f;
            for (int n = _posted.Count; n > 0; n--) _posted.Dequeue()();
            update();
            Input.down = null;
        }
    }
}
