// Stand-in for the Unity engine: only what the plugin, the example and the tests use. Engine.Frame
// plays one frame of the engine's loop: game time, coroutines, then each behaviour's Start and Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        public string name;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => live.OfType<T>().ToArray();

        /// <summary>
        /// Removes the components from the live list at once, whereas Unity holds back Destroy
        /// until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(GameObject gameObject) => gameObject.components.ForEach(c => live.Remove(c));
    }

    public enum FindObjectsSortMode { None }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            live.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine) => Engine.Resume(routine);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Engine
    {
        private static readonly List<(IEnumerator routine, float at)> waiting = new List<(IEnumerator, float)>();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Due coroutines resume here, before Start and Update, whereas Unity resumes yield
            // null and WaitForSeconds after the frame's Update calls.
            foreach (var due in waiting.Where(w => w.at <= Time.time).ToList())
            {
                waiting.Remove(due);
                Resume(due.routine);
            }
            var behaviours = Object.live.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in behaviours.Where(b => Object.live.Contains(b))) Call(behaviour, "Update");
        }

        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext()) waiting.Add((routine, Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f)));
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public class Material
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);
        public float GetFloat(int nameID) => floats.GetValueOrDefault(nameID);
    }
}
