// Stand-in for the parts of the Unity engine that the plug-ins use. It renders nothing; the host runs the frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        // A destroyed or missing object counts as false, as in Unity.
        public static implicit operator bool(Object obj) { return obj is not null && !obj.destroyed; }

        /// <summary>Destroys the object; a component gets its OnDestroy, a GameObject destroys its components.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) foreach (var c in go.components.ToArray()) Destroy(c);
            else Call(obj, "OnDestroy");
            obj.destroyed = true;
        }

        // Runs a component's message method (Awake, Update, ...) if it has one, private or not.
        internal static void Call(Object obj, string method)
        {
            obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(obj, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, Transform transform = null)
        {
            this.name = name;
            this.transform = transform ?? new Transform();
            this.transform.gameObject = this;
        }

        public Transform transform { get; }

        /// <summary>Adds a component and runs its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            foreach (var c in components) if (c && c is T found) return found;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found) return found;
            }
            return null;
        }

        /// <summary>Calls the named method on every live component of this object: the host's frame loop.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var c in components.ToArray()) if (c) Call(c, methodName);
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get { return parentTransform; }
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Rect rect { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
    }

    public readonly record struct Rect(float x, float y, float width, float height);

    public readonly record struct Vector2(float x, float y);

    public readonly record struct Vector3(float x, float y, float z)
    {
        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }
}
