// Stand-in for the Unity engine's objects, components, coroutines and frame loop: only what
// src/ calls, plus Engine.RunFrame, the one call with which the example and the tests play the
// engine. AddComponent calls OnEnable at once; a frame calls Start once before a component's
// first Update, then Update, then steps each coroutine; Destroy calls OnDisable and stops both.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity overloads == so that a destroyed object compares equal to null; this stub has no such
    /// overload, so a reference stays non-null after Destroy.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        public static T FindObjectOfType<T>() where T : Object
        {
            // Only live MonoBehaviours are searched here, unlike Unity, which also finds other
            // loaded objects such as plain components.
            return Engine.Live.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Destroy acts at once in this stub, while Unity finishes it at the end of the current
        /// frame; OnDestroy is never called here, though Unity calls it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
                return;
            }

            Component destroyed = obj as Component;
            if (destroyed == null || !destroyed.gameObject.Components.Remove(destroyed))
            {
                return;
            }

            MonoBehaviour behaviour = obj as MonoBehaviour;
            if (behaviour != null && Engine.Live.Remove(behaviour))
            {
                foreach (Coroutine coroutine in behaviour.Coroutines)
                {
                    coroutine.Stopped = true;
                }
                behaviour.Coroutines.Clear();
                Engine.Call(behaviour, "OnDisable");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.name = name;
            component.gameObject = this;
            Components.Add(component);

            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Engine.Live.Add(behaviour);
                // Unity calls Awake before OnEnable; this stub calls no Awake.
                Engine.Call(behaviour, "OnEnable");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // As in Unity, the coroutine runs at once up to its first yield.
        public void StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            Coroutines.Add(coroutine);
            Engine.Step(this, coroutine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = Coroutines.Find(c => c.Root == routine);
            if (coroutine != null)
            {
                coroutine.Stopped = true;
                Coroutines.Remove(coroutine);
            }
        }
    }

    internal sealed class Coroutine
    {
        public readonly IEnumerator Root;
        public readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        public bool Stopped;

        public Coroutine(IEnumerator root)
        {
            Root = root;
            Frames.Push(root);
        }
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        // Runs one frame on the calling thread, which plays Unity's main thread.
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Live.ToArray())
            {
                if (!Live.Contains(behaviour))
                {
                    continue;
                }
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }

            foreach (MonoBehaviour behaviour in Live.ToArray())
            {
                foreach (Coroutine coroutine in behaviour.Coroutines.ToArray())
                {
                    if (!coroutine.Stopped)
                    {
                        Step(behaviour, coroutine);
                    }
                }
            }
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (info == null)
            {
                return;
            }
            try
            {
                info.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
        }

        // Resumes the innermost enumerator; a yielded IEnumerator runs nested, anything else
        // (null among them) waits for the next frame.
        internal static void Step(MonoBehaviour owner, Coroutine coroutine)
        {
            try
            {
                while (coroutine.Frames.Count > 0)
                {
                    IEnumerator top = coroutine.Frames.Peek();
                    bool more = top.MoveNext();
                    if (coroutine.Stopped)
                    {
                        return;
                    }
                    if (!more)
                    {
                        coroutine.Frames.Pop();
                        continue;
                    }
                    IEnumerator nested = top.Current as IEnumerator;
                    if (nested == null)
                    {
                        return;
                    }
                    coroutine.Frames.Push(nested);
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            owner.Coroutines.Remove(coroutine);
        }
    }
}
