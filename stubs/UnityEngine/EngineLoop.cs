using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;

// Stand-in for the Unity engine's frame loop, driven by the host: each Frame advances the clock,
// starts new behaviours, walks the player loop (Update, coroutines, LateUpdate and any inserted
// systems), draws OnGUI, and destroys what was destroyed during the frame.
namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object Target, float At)> destroys = new List<(Object, float)>();
        private static readonly List<(MonoBehaviour Target, string Method, float At)> invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions that behaviours threw; the engine logs them and goes on, as Unity does.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Raised after each frame's OnGUI, while that frame's drawing is still recorded.</summary>
        public static event Action FrameDrawn;

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            InputSystem.InputState.BeginFrame();
            RunSystem(LowLevel.PlayerLoop.Current);
            Vector2? click = GUI.TakeMouse();
            if (click.HasValue)
            {
                Event.current = new Event { type = EventType.MouseDown, mousePosition = click.Value, button = 0 };
                foreach (MonoBehaviour b in Active()) Call(b, "OnGUI");
            }
            GUI.BeginFrame();
            foreach (MonoBehaviour b in Active()) Call(b, "OnGUI");
            FrameDrawn?.Invoke();
            ResumeCoroutines(endOfFrame: true);
            foreach (var d in destroys.Where(d => d.At <= Time.time).ToArray())
            {
                destroys.Remove(d);
                if (d.Target) d.Target.DestroyNow();
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        private static void RunSystem(PlayerLoopSystem system)
        {
            Type t = system.type;
            if (t == typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate))
            {
                foreach (MonoBehaviour b in Active().Where(b => !b.started).ToArray()) Start(b);
                foreach (MonoBehaviour b in Active().Where(b => b.started)) Call(b, "Update");
            }
            else if (t == typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate))
            {
                ResumeCoroutines(endOfFrame: false);
                foreach (var i in invokes.Where(i => i.At <= Time.time).ToArray())
                {
                    invokes.Remove(i);
                    if (i.Target) Call(i.Target, i.Method);
                }
            }
            else if (t == typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate))
                foreach (MonoBehaviour b in Active().Where(b => b.started)) Call(b, "LateUpdate");
            else if (system.updateDelegate != null)
            {
                try { system.updateDelegate(); }
                catch (Exception e) { Report(e); }
            }
            if (system.subSystemList != null)
                foreach (PlayerLoopSystem sub in system.subSystemList) RunSystem(sub);
        }

        private static IEnumerable<MonoBehaviour> Active() => behaviours.ToArray().Where(b => b.isActiveAndEnabled);

        private static void Start(MonoBehaviour b)
        {
            b.started = true;
            object result = Call(b, "Start");
            if (result is IEnumerator routine) StartCoroutine(b, routine);
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        private static object Call(MonoBehaviour b, string name)
        {
            MethodInfo m = Message(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); return null; }
        }

        private static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour b) || b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                behaviours.Add(b);
                Call(b, "Awake");
            }
            if (b.enabled && b.gameObject.activeInHierarchy && !b.destroyed) Call(b, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour behaviour, bool enabled)
        {
            if (!(behaviour is MonoBehaviour b)) return;
            if (!b.awoken) { Awaken(b); return; }
            Call(b, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (GameObject g in go.Walk(false).ToArray())
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    StopCoroutines(b);
                    if (b.awoken && b.enabled) Call(b, "OnDisable");
                }
        }

        internal static void Teardown(Component c, bool active)
        {
            if (!(c is MonoBehaviour b)) return;
            StopCoroutines(b);
            if (!b.awoken) return;
            if (active && b.enabled) Call(b, "OnDisable");
            Call(b, "OnDestroy");
        }

        internal static void ScheduleDestroy(Object target, float at) => destroys.Add((target, at));

        internal static void Invoke(MonoBehaviour target, string method, float delay) => invokes.Add((target, method, Time.time + delay));

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.Done = true;
            coroutines.Remove(c);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.Owner == (object)owner).ToArray()) StopCoroutine(c);
        }

        private static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.Waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case Coroutine other: return other.Done;
                case AsyncOperation op: return op.isDone;
                default: return !endOfFrame && Time.time >= c.ResumeAt;
            }
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Done) continue;
                if (!c.Owner) { StopCoroutine(c); continue; }
                if (Ready(c, endOfFrame)) Step(c);
            }
        }

        /// <summary>Runs a coroutine to its next wait.</summary>
        private static void Step(Coroutine c)
        {
            while (c.Stack.Count > 0 && !c.Done)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); StopCoroutine(c); return; }
                if (!more) { c.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.Stack.Push(nested); continue; }
                c.Waiting = y;
                c.ResumeAt = y is WaitForSeconds w ? Time.time + w.Seconds : Time.time + 1E-06f;
                return;
            }
            StopCoroutine(c);
        }
    }
}
