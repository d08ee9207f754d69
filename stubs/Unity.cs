// Stand-in for UnityEngine (plain): objects, components and behaviours, with one frame step that the
// host calls in place of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// A null or destroyed object counts as false, as in Unity.
        /// </summary>
        public static implicit operator bool(Object value)
        {
            return value is not null && !value.destroyed;
        }

        public static void Destroy(Object value)
        {
            if (!value)
                return;
            value.destroyed = true;
            if (value is GameObject gameObject)
                foreach (var component in gameObject.components.ToArray())
                    Destroy(component);
            else if (value is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component.awake)
                    Frame.Call(component, "OnDestroy");
            }
        }

        public static GameObject Instantiate(GameObject original)
        {
            return Instantiate(original, original.transform.position, Quaternion.identity);
        }

        /// <summary>
        /// Copies the object with its components; the copy is active, and awake, when the
        /// original is.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(false);
            copy.transform.position = position;
            copy.transform.forward = original.transform.forward;
            foreach (var component in original.components)
            {
                var clone = component.Copy();
                clone.gameObject = copy;
                clone.awake = false;
                copy.components.Add(clone);
            }
            copy.SetActive(original.activeSelf);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Activating an object wakes the components that have not been awake yet.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                foreach (var component in components.ToArray())
                    component.Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (activeSelf)
                component.Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal virtual Component Copy()
        {
            return (Component)MemberwiseClone();
        }

        internal void Wake()
        {
            if (awake)
                return;
            awake = true;
            if (this is MonoBehaviour behaviour)
                Frame.Add(behaviour);
            Frame.Call(this, "Awake");
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the routine up to its first yield now; the frame step resumes it after each
        /// `yield return null` until it ends or this behaviour is destroyed.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Frame.Resume(this, routine);
        }
    }

    /// <summary>
    /// The host's frame step: Start once for each new behaviour, then Update, then the coroutines
    /// waiting for the next frame.
    /// </summary>
    public static class Frame
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> Unstarted = new List<MonoBehaviour>();
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Waiting = new List<(MonoBehaviour, IEnumerator)>();

        public static void Step()
        {
            foreach (var behaviour in Unstarted.ToArray())
            {
                Unstarted.Remove(behaviour);
                if (behaviour)
                    Call(behaviour, "Start");
            }
            Behaviours.RemoveAll(behaviour => !behaviour);
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour)
                    Call(behaviour, "Update");
            var waiting = Waiting.ToArray();
            Waiting.Clear();
            foreach (var (owner, routine) in waiting)
                Resume(owner, routine);
        }

        internal static void Add(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Unstarted.Add(behaviour);
        }

        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner && routine.MoveNext())
                Waiting.Add((owner, routine));
        }

        /// <summary>
        /// Calls a message method such as Awake by name, private ones included, as Unity does.
        /// </summary>
        internal static void Call(object target, string method)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null)
                    continue;
                info.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public sealed class Transform
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public class Sprite : Object
    {
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        public static float value => (float)System.Random.Shared.NextDouble();

        /// <summary>
        /// The maximum is exclusive; an empty range gives the minimum.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : System.Random.Shared.Next(minInclusive, maxExclusive);
        }
    }
}
