// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
// MonoBehaviour and coroutines. Written from what the plugin and the example host call; the
// frames themselves are run by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool Destroyed;

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _id;
        }

        /// <summary>Destroys at once; a destroyed object compares equal to null from then on.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToArray())
                {
                    Destroy(c);
                }
                go.Destroyed = true;
                EngineLoop.GameObjects.Remove(go);
                return;
            }
            obj.Destroyed = true;
            if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    EngineLoop.Invoke(behaviour, "OnDestroy");
                    EngineLoop.Behaviours.Remove(behaviour);
                }
                if (component.gameObject is object)
                {
                    component.gameObject.Components.Remove(component);
                }
            }
        }

        /// <summary>
        /// The body is empty in this stub, unlike Unity, which moves the object to a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// The sort mode is ignored in this stub, so results come in creation order of their
        /// objects, unlike Unity, which sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in EngineLoop.GameObjects)
            {
                foreach (Component c in go.Components)
                {
                    if (c is T match && !c.Destroyed)
                    {
                        result.Add(match);
                    }
                }
            }
            return result.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !(obj is null) && !obj.Destroyed;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return _id;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            EngineLoop.GameObjects.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>Adds the component and, like the engine, runs its Awake at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The name is copied only once here, so renaming the GameObject later leaves its
            // components' names unchanged, unlike Unity, where a component's name is always its
            // GameObject's name.
            component.name = name;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Behaviours.Add(behaviour);
                EngineLoop.Invoke(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in Components)
            {
                if (c is T match && !c.Destroyed)
                {
                    return match;
                }
            }
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var result = new List<T>();
            foreach (Component c in Components)
            {
                if (c is T match && !c.Destroyed)
                {
                    result.Add(match);
                }
            }
            return result.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }
    }

    public sealed class Transform : Component
    {
        private Vector3 _forward = Vector3.forward;

        public Vector3 position { get; set; }

        /// <summary>Facing; kept level-agnostic and normalised.</summary>
        public Vector3 forward
        {
            get { return _forward; }
            set { _forward = value.sqrMagnitude > 1e-6f ? value.normalized : Vector3.forward; }
        }

        /// <summary>
        /// When forward points straight up or down, this gives zero in this stub, unlike Unity,
        /// where right follows the rotation and stays a unit vector.
        /// </summary>
        public Vector3 right => Vector3.Cross(Vector3.up, _forward).normalized;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal float WakeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now; EngineLoop steps it each frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (EngineLoop.Step(coroutine))
            {
                EngineLoop.Coroutines.Add(coroutine);
            }
            return coroutine;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }
}
