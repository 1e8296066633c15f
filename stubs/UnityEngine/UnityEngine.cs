// Stand-in for the Unity engine (UnityEngine), which can't run here. It holds only the members that
// the card reader and its host (the example and the tests) use, shaped like Unity's own API: the host
// creates GameObjects, adds components and sends them Unity's messages by hand.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        /// <summary>
        /// Runs OnDestroy at once, on each component of a GameObject or on the one component given.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            var gameObject = obj as GameObject;
            var targets = gameObject != null ? gameObject.components.ToArray() : new[] { (Component)obj };
            foreach (var component in targets)
            {
                component.RunMessage("OnDestroy");
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed;
            bool yNull = (object)y == null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
        }

        /// <summary>
        /// Creates the component on this object and runs its Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            component.RunMessage("Awake");
            return component;
        }

        /// <summary>
        /// Runs the named method, private ones included, on each component that has it.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                component.RunMessage(methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal void RunMessage(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Debug
    {
        public static void LogWarning(object message, Object context)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogException(Exception exception, Object context)
        {
            Console.Error.WriteLine(exception);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration = 4
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }
}
