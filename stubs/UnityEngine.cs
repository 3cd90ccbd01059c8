// Stand-in for UnityEngine (and TMPro): a plain object model with components, Awake/OnDestroy
// messages and a clock that the host advances. No engine, renderer or physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";

        /// <summary>Destroys a game object (every component gets OnDestroy) or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once: the component is removed and OnDestroy runs inside the
            // call, whereas Unity defers it to the end of the frame.
            if (obj is GameObject go) foreach (Component c in go.m_components.ToArray()) Destroy(c);
            else if (obj is Component c && c.gameObject.m_components.Remove(c)) c.SendMessage("OnDestroy");
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        public readonly Transform transform = new();

        public GameObject(string name) { this.name = name; }

        /// <summary>Adds the component and runs its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            m_components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the named method on every component that has one.</summary>
        public void SendMessage(string method)
        {
            // A component without the method is skipped silently, unlike Unity's SendMessage,
            // which by default logs an error when no component receives the message.
            foreach (Component c in m_components.ToArray()) c.SendMessage(method);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void SendMessage(string method)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
                return;
            }
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { }

    public class Camera : Behaviour
    {
        public static Camera main;
    }

    /// <summary>The host advances both clocks; they never run backwards.</summary>
    public static class Time
    {
        public static float time;
        public static float realtimeSinceStartup;
        public static float deltaTime;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float Distance(Vector3 a, Vector3 b)
            => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text
    {
        public string text = "";
        public Color color { get; set; } = Color.white;
    }
}
