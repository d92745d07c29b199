// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): only what the plugin, the
// example and the tests call. Engine.Frame is the stand-in's own frame loop, which the host runs.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool m_destroyed;

        public int GetInstanceID()
        {
            return _id;
        }

        /// <summary>Destroys a game object with its components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once, with OnDisable and OnDestroy called inside this call,
            // unlike Unity, which destroys the object at the end of the current frame.
            if (obj is GameObject go)
            {
                foreach (Component component in go.m_components.ToArray())
                {
                    Destroy(component);
                }
                go.transform.m_destroyed = true;
            }
            else if (obj is MonoBehaviour behaviour && !behaviour.m_destroyed)
            {
                if (behaviour.enabled)
                {
                    behaviour.Send("OnDisable");
                }
                behaviour.Send("OnDestroy");
                behaviour.gameObject.m_components.Remove(behaviour);
                Engine.Behaviours.Remove(behaviour);
            }
            if (obj != null)
            {
                obj.m_destroyed = true;
            }
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            // Equals compares references only, unlike Unity, where a destroyed object also equals
            // null; here only the == and != operators treat a destroyed object as null.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return _id;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform;

        public GameObject()
        {
            transform = new Transform { gameObject = this };
        }

        /// <summary>Adds a component; a behaviour gets Awake, then OnEnable, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
                behaviour.Send("Awake");
                behaviour.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        // Stand-in objects have no parents, so the search ends at the object itself.
        public T GetComponentInParent<T>() where T : class
        {
            return GetComponent<T>();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Switching a live behaviour calls OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled)
                {
                    return;
                }
                _enabled = value;
                if (!m_destroyed)
                {
                    Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal bool m_started;

        internal void Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>The stand-in's frame loop: the host calls Frame for each frame it runs.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        /// <summary>Moves the clocks on, then calls Start once on new behaviours and Update on all enabled ones.</summary>
        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.enabled && !behaviour.m_destroyed && !behaviour.m_started)
                {
                    behaviour.m_started = true;
                    behaviour.Send("Start");
                }
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.enabled && !behaviour.m_destroyed)
                {
                    behaviour.Send("Update");
                }
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            float dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b)
        {
            // The tolerance never falls below 1e-6, so 0 and 1e-7 count as equal here. Unity's
            // floor is a few float epsilons, so Unity calls them different.
            return Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }

    public static class Time
    {
        public static float time;
        public static float unscaledTime;
    }

    public static class Application
    {
        public static bool isBatchMode;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only four keys exist, and they are numbered from 1 rather than with Unity's values, so
        /// only the key names carry over.
        /// </summary>
        None,
        E,
        F,
        G,
        R,
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        Vulkan,
    }
}
