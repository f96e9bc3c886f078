// Stands in for the Unity engine: the objects, components and GameObjects that the plugin, the
// mods and the loader use. Destroy acts at once, where the engine waits for the end of the frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        private bool _destroyed;

        public int GetInstanceID() => _instanceId;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => _instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        // Destroying a GameObject destroys its components, each running its OnDestroy.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) gameObject._components.ForEach(Destroy);
            (obj as Component)?.Run("OnDestroy");
            obj._destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component GetComponent(Type type) =>
            gameObject._components.Find(c => type.IsInstanceOfType(c) && c != null);

        // Runs a message method such as Awake or Start, which the component's class may declare
        // private.
        internal void Run(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            component.Run("Awake");
            return component;
        }

        public void SendMessage(string methodName) => _components.ForEach(c => c.Run(methodName));
    }
}
