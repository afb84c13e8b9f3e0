// Stand-in for the Unity engine (UnityEngine): the members that src/ calls, and what the engine does
// for them. Unity itself is not here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Unity keeps the object across scene loads. There are no scenes here, so every object stays.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class Component : Object
    {
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> m_gameObjects = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        private readonly string m_name;

        public GameObject(string name)
        {
            m_name = name;
            m_gameObjects.Add(this);
        }

        public static GameObject Find(string name)
        {
            return m_gameObjects.Find(go => go.m_name == name);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            m_components.Add(component);
            return component;
        }

        /// <summary>
        /// Calls the method of that name, private ones too, on each component that has one.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in m_components)
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(component, new object[] { value });
                }
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public class AndroidJavaObject
    {
    }

    /// <summary>
    /// Unity's bridge to a Java class. Here the class of the same full name in stubs/ stands for it.
    /// </summary>
    public class AndroidJavaClass
    {
        private readonly Type m_type;

        public AndroidJavaClass(string className)
        {
            m_type = typeof(AndroidJavaClass).Assembly.GetType(className, true);
        }

        public void CallStatic(string methodName, params object[] args)
        {
            CallStatic<object>(methodName, args);
        }

        public T CallStatic<T>(string methodName, params object[] args)
        {
            return (T)m_type.InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, args);
        }

        public T GetStatic<T>(string fieldName)
        {
            return (T)m_type.InvokeMember(fieldName, BindingFlags.GetField | BindingFlags.Public | BindingFlags.Static, null, null, null);
        }
    }
}
