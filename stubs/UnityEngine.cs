// Stand-in for the Unity engine, with Time.Step, which steps it by a given time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// True for any non-null reference in this stub; Unity also gives false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object o) => (object)o != null;

        internal static object Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();
        public readonly Transform transform = new();

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            Time.live.Add(component);
            // Awake is called but Start never is, unlike Unity, which calls Start before the first
            // Update.
            Call(component, "Awake");
            return component;
        }

        public void SendMessage(string methodName) => components.ForEach(c => Call(c, methodName));
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(string methodName) => Time.Resume((IEnumerator)Call(this, methodName));
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time;
        internal static readonly List<Component> live = new();
        private static readonly Dictionary<IEnumerator, float> coroutines = new();

        internal static void Resume(IEnumerator coroutine)
        {
            if (coroutine.MoveNext())
                coroutines[coroutine] = time + (coroutine.Current is WaitForSeconds wait ? wait.seconds : 0);
            else
                coroutines.Remove(coroutine);
        }

        public static void Step(float seconds)
        {
            time += seconds;
            foreach (Component component in live.ToList())
            {
                Object.Call(component, "FixedUpdate");
                Object.Call(component, "Update");
            }
            // Velocity is never applied to position in this stub, so bodies stay put; Unity's
            // physics moves them.
            foreach (Rigidbody body in live.OfType<Rigidbody>())
            {
                body.velocity += body.impulse;
                body.impulse = Vector3.zero;
            }
            coroutines.Where(c => c.Value <= time).Select(c => c.Key).ToList().ForEach(Resume);
        }
    }

    public class Transform
    {
        private Quaternion rotation_ = new(0, 0, 0, 1);
        public Vector3 position { get; set; }

        public Quaternion rotation
        {
            get => rotation_;
            set
            {
                value.Normalize();
                rotation_ = value;
            }
        }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static readonly Vector3 zero = new(0, 0, 0), up = new(0, 1, 0), down = new(0, -1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public void Normalize()
        {
            float length = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            this = new Quaternion(x / length, y / length, z / length, w / length);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public RigidbodyConstraints constraints;
        internal Vector3 impulse;

        // Mass 1: the impulse goes into the velocity in the physics step after FixedUpdate.
        public void AddForce(Vector3 force, ForceMode mode) => impulse += force;
    }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationZ = 64 }

    public enum ForceMode { Impulse = 1 }

    public struct RaycastHit
    {
        public float distance;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Every layer whatever the names, unlike Unity, which sets only the named layers' bits.
        /// </summary>
        public static int GetMask(params string[] layerNames) => ~0;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Physics
    {
        // Flat ground at height 0 on every layer.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit { distance = origin.y / -direction.y };
            return direction.y < 0 && origin.y >= 0 && hitInfo.distance <= maxDistance;
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}
