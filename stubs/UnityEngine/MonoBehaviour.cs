// Stands in for the Unity engine: components, game objects, coroutines and the frame loop that runs them.
// As in the engine, a component's Awake runs when it is added, Start before its first frame, Update every frame,
// all on one thread; an exception from a component is printed and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>
        /// Returns nothing here; Unity's StartCoroutine returns a Coroutine handle.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (PlayerLoop.Step(routine))
                PlayerLoop.coroutines.Add(routine);
        }
    }

    public enum HideFlags
    {
        HideInHierarchy = 1
    }

    public class GameObject
    {
        public HideFlags hideFlags;

        /// <summary>
        /// The name is dropped here; in Unity it becomes the GameObject's name.
        /// </summary>
        public GameObject(string name) { }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            PlayerLoop.Add(component);
            return component;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class YieldInstruction
    {
        internal Func<bool> keepWaiting = () => false;
    }

    public class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            // Counts wall-clock time, whereas Unity's WaitForSeconds counts scaled game time, so
            // Time.timeScale has no effect here.
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            keepWaiting = () => DateTime.UtcNow < until;
        }
    }

    public static class PlayerLoop
    {
        static readonly List<Action> starts = new List<Action>();
        static readonly List<Action> updates = new List<Action>();
        internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        internal static void Add(MonoBehaviour component)
        {
            Action awake = Find(component, "Awake"), start = Find(component, "Start"), update = Find(component, "Update");
            if (start != null)
                starts.Add(start);
            if (update != null)
                updates.Add(update);
            if (awake != null)
                Run(awake);
        }

        public static void Run()
        {
            Stopwatch frameTime = Stopwatch.StartNew();
            while (true)
            {
                RunFrame();
                if (Application.targetFrameRate > 0)
                    Thread.Sleep(Math.Max(0, 1000 / Application.targetFrameRate - (int)frameTime.ElapsedMilliseconds));
                frameTime.Restart();
            }
        }

        public static void RunFrame()
        {
            Action[] starting = starts.ToArray();
            starts.Clear();
            foreach (Action start in starting)
                Run(start);
            foreach (Action update in updates.ToArray())
                Run(update);
            foreach (IEnumerator routine in coroutines.ToArray())
                if (!(routine.Current is YieldInstruction wait && wait.keepWaiting()) && !Step(routine))
                    coroutines.Remove(routine);
        }

        internal static bool Step(IEnumerator routine)
        {
            bool goesOn = false;
            Run(() => goesOn = routine.MoveNext());
            return goesOn;
        }

        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        static Action Find(MonoBehaviour component, string name)
        {
            MethodInfo method = component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return method == null ? null : (Action)method.CreateDelegate(typeof(Action), component);
        }
    }
}
