// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Events,
// UnityEngine.UI, UnityEngine.EventSystems): objects and components, a frame loop with coroutines,
// time, the vector math, JSON and events that src/ calls. Not the engine: no rendering, physics
// or scenes beyond these calls. EngineLoop.Frame runs one frame; the example and the tests call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        string ownName;

        public Object() { Live.Add(this); }

        public virtual string name { get => ownName; set => ownName = value; }

        /// <summary>
        /// Takes effect at once and also removes the components here, whereas Unity delays
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            target.destroyed = true;
            Live.Remove(target);
            if (target is GameObject owner)
                foreach (Component component in owner.components.ToArray()) Destroy(component);
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        /// <summary>The engine's equality: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once, as in the engine; Start waits for the next frame.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Add(behaviour);
            // Awake is the only message sent: this stub never calls OnEnable, which Unity calls
            // right after Awake.
            EngineLoop.Call(component, "Awake");
            return component;
        }

        /// <summary>
        /// The Transform is not in components, so GetComponent&lt;Transform&gt;() gives null here,
        /// unlike Unity, which returns the transform.
        /// </summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public virtual Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal Transform(GameObject owner) { gameObject = owner; }
        public override Transform transform => this;
        public Vector3 position;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            EngineLoop.Step(coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    /// <summary>
    /// The frame loop of this stand-in: Frame(deltaTime) advances time, runs Start before a
    /// behaviour's first Update, Update and LateUpdate while enabled, the coroutines whose wait has
    /// passed, and onBeforeRender.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Add(MonoBehaviour behaviour) { behaviours.Add(behaviour); }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.time += deltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] current = behaviours.ToArray();
            foreach (MonoBehaviour behaviour in current)
            {
                if (behaviour.destroyed || !behaviour.enabled) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                Call(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in current)
                if (!behaviour.destroyed && behaviour.enabled && behaviour.started) Call(behaviour, "LateUpdate");
            // Coroutines run after LateUpdate here. A coroutine started during this frame's Update
            // that yields null resumes in this same frame. Unity resumes such coroutines after
            // Update and before LateUpdate of the next frame.
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (Time.time >= coroutine.resumeAt) Step(coroutine);
            Application.BeforeRender();
        }

        internal static void Step(Coroutine coroutine)
        {
            coroutines.Remove(coroutine);
            if (coroutine.owner.destroyed) return;
            bool more;
            try { more = coroutine.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return; }
            if (!more) return;
            // Only WaitForSeconds delays here. A yielded Coroutine or IEnumerator resumes at once,
            // whereas Unity waits for the inner routine to finish.
            coroutine.resumeAt = Time.time + (coroutine.routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
            coroutines.Add(coroutine);
        }

        /// <summary>Calls an engine message such as Awake or Update, private ones included.</summary>
        internal static void Call(Component component, string message)
        {
            Type type = component.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = ".";
        public static event UnityAction onBeforeRender;
        public static event Action quitting;
        internal static void BeforeRender() { onBeforeRender?.Invoke(); }
        /// <summary>
        /// Only raises quitting, and the process keeps running, unlike a Unity player, which exits.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            float length = vector.magnitude;
            return length > maxLength ? vector * (maxLength / length) : vector;
        }
    }

    public struct RaycastHit
    {
        public Transform transform;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    /// <summary>Public fields of serializable classes, handed on to System.Text.Json.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            IgnoreReadOnlyProperties = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        /// <summary>
        /// System.Text.Json also writes settable public properties and skips private
        /// [SerializeField] fields, unlike Unity's JsonUtility, which uses serializable fields
        /// only.
        /// </summary>
        public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Only raises sceneLoaded, and at once. Unity finishes the load in the next frame, and in
        /// Single mode it destroys the old scene's objects.
        /// </summary>
        public static void LoadScene(string name) { sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Persistent listeners are a target object and a method name, called by reflection.</summary>
    public abstract class UnityEventBase
    {
        readonly List<(Object target, string method)> persistent = new List<(Object, string)>();
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].target;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        public void AddPersistentListener(Object target, string method) { persistent.Add((target, method)); }

        protected void InvokePersistent(object argument)
        {
            foreach ((Object target, string method) in persistent)
            {
                MethodInfo call = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                call.Invoke(target, call.GetParameters().Length == 1 ? new[] { argument } : null);
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void Invoke(T0 argument) { InvokePersistent(argument); }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Placeholder: src/ names this namespace in usings only.</summary>
    public sealed class Text { }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Placeholder: src/ names this namespace in usings only.</summary>
    public sealed class EventSystem { }
}
