// Plain stand-in for the Unity engine: objects, components and messages, just enough for the plug-in to run.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            // Removes the component and calls OnDestroy at once, and does nothing for a
            // GameObject; Unity defers destruction to the end of the frame and destroys
            // GameObjects too.
            if (obj is Component c && c.gameObject.Components.Remove(c)) c.Send("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public readonly GameObject parent;

        public GameObject(GameObject parent = null) { this.parent = parent; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            c.Send("Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components) if (c is T t) return t;
            return null;
        }

        public void SendMessage(string methodName, object value)
        {
            foreach (var c in Components.ToArray()) c.Send(methodName, value);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var g = gameObject; g != null; g = g.parent)
                if (g.GetComponent<T>() is T t) return t;
            return null;
        }

        internal void Send(string methodName, params object[] args)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Length == args.Length) m.Invoke(this, args);
        }
    }

    public class MonoBehaviour : Component { }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
