// Stand-in only (not a Unity API): the player loop that runs frames, the behaviour lifecycle and the destroy queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Message methods of a behaviour type, found once by reflection (any access level).
        sealed class Messages
        {
            public MethodInfo Awake, Start, Update, FixedUpdate, LateUpdate, OnEnable, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
        }
        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        static readonly List<Behaviour> s_StartQueue = new List<Behaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<(Object obj, double at)> s_DestroyLater = new List<(Object, double)>();
        static readonly HashSet<Behaviour> s_Awoken = new HashSet<Behaviour>(), s_Started = new HashSet<Behaviour>(), s_EnableCalled = new HashSet<Behaviour>();
        static bool s_QuitPending;
        static readonly MainThreadContext s_Context = new MainThreadContext();

        // Like Unity's UnitySynchronizationContext: an await on the frame loop's thread continues there in a
        // later frame; Post may come from any thread, Send runs at once on the main thread (else waits its turn).
        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback d, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal int m_Thread;
            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == m_Thread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            // What was queued before this frame's turn; later posts wait for the next frame.
            internal void Drain()
            {
                for (int n = m_Queue.Count; n > 0 && m_Queue.TryDequeue(out var w); n--)
                {
                    try { w.d(w.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        public static bool QuitRequested { get; private set; }

        static Messages For(Type t)
        {
            if (s_Messages.TryGetValue(t, out var m)) return m;
            m = new Messages();
            foreach (var f in typeof(Messages).GetFields())
            {
                if (f.FieldType != typeof(MethodInfo)) continue;
                for (var bt = t; bt != null && bt != typeof(Behaviour) && bt != typeof(MonoBehaviour); bt = bt.BaseType)
                {
                    var mi = bt.GetMethod(f.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) { f.SetValue(m, mi); break; }
                }
            }
            m.Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return s_Messages[t] = m;
        }

        static void Call(Behaviour b, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, null);
                if (r is System.Collections.IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // Lifecycle entry points used by GameObject/Component/Behaviour.
        internal static void Added(Behaviour b, bool active)
        {
            var order = For(b.GetType()).Order;
            int i = s_Behaviours.Count;
            while (i > 0 && For(s_Behaviours[i - 1].GetType()).Order > order) i--;
            s_Behaviours.Insert(i, b);
            if (!active) return;
            Awake(b);
            if (b.m_Enabled && !b.m_Destroyed && b.m_GameObject.activeInHierarchy) Enable(b);
        }
        static void Awake(Behaviour b)
        {
            if (!s_Awoken.Add(b)) return;
            s_StartQueue.Add(b);
            Call(b, For(b.GetType()).Awake);
        }
        static void Enable(Behaviour b)
        {
            if (s_EnableCalled.Add(b)) Call(b, For(b.GetType()).OnEnable);
        }
        static void Disable(Behaviour b)
        {
            if (s_EnableCalled.Remove(b)) Call(b, For(b.GetType()).OnDisable);
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) { Awake(b); if (b.m_Enabled) Enable(b); }
            else Disable(b);
        }
        // The hierarchy under go became active (Awake/OnEnable) or inactive (OnDisable, coroutines stop).
        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is Behaviour b) || b.m_Destroyed || go.activeInHierarchy != active) continue;
                if (active) { Awake(b); if (b.m_Enabled && go.activeInHierarchy && !b.m_Destroyed) Enable(b); }
                else { Disable(b); if (b is MonoBehaviour mb) Coroutine.StopAll(mb); }
            }
            foreach (var ch in go.transform.m_Children.ToArray())
                if (ch.gameObject.activeSelf && ch.gameObject.activeInHierarchy == active) ActiveChanged(ch.gameObject, active);
        }
        internal static void Destroyed(Behaviour b)
        {
            Disable(b);
            if (b is MonoBehaviour mb) Coroutine.StopAll(mb);
            if (s_Awoken.Remove(b)) Call(b, For(b.GetType()).OnDestroy);
            s_Behaviours.Remove(b);
            s_StartQueue.Remove(b);
            s_Started.Remove(b);
        }
        internal static void QueueDestroy(Object o) { if (!s_DestroyQueue.Contains(o)) s_DestroyQueue.Add(o); }
        internal static void DestroyLater(Object o, double at) => s_DestroyLater.Add((o, at));
        internal static void RequestQuit() => s_QuitPending = true;

        static void RunStarts()
        {
            while (true)
            {
                Behaviour next = null;
                foreach (var b in s_StartQueue) if (b.isActiveAndEnabled) { next = b; break; }
                if (next == null) return;
                s_StartQueue.Remove(next);
                s_Started.Add(next);
                Call(next, For(next.GetType()).Start);
            }
        }
        static void RunPhase(Func<Messages, MethodInfo> pick)
        {
            foreach (var b in s_Behaviours.ToArray())
            {
                var m = pick(For(b.GetType()));
                if (m != null && s_Started.Contains(b) && b.isActiveAndEnabled) Call(b, m);
            }
        }

        // One frame: input edges, Start, fixed steps, Update, coroutines, awaits' continuations, LateUpdate, canvases,
        // before-render, end of frame, destroys.
        public static void Step(float deltaTime)
        {
            s_Context.m_Thread = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            Time.frameCount++;
            Time.s_UnscaledDelta = deltaTime;
            Time.s_Delta = Math.Min(deltaTime, Time.MaximumDeltaTime) * Time.timeScale;
            Time.s_Time += Time.s_Delta;
            Time.s_UnscaledTime += deltaTime;
            Input.BeginFrame();
            for (int i = s_DestroyLater.Count - 1; i >= 0; i--)
                if (s_DestroyLater[i].at <= Time.s_Time) { QueueDestroy(s_DestroyLater[i].obj); s_DestroyLater.RemoveAt(i); }

            RunStarts();
            while (Time.fixedDeltaTime > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                try { RunPhase(m => m.FixedUpdate); }
                finally { Time.s_InFixed = false; }
            }
            RunStarts();
            RunPhase(m => m.Update);
            Coroutine.Resume(Coroutine.Wait.Frame);
            s_Context.Drain();
            RunPhase(m => m.LateUpdate);
            Canvas.SendWillRenderCanvases();
            Application.InvokeBeforeRender();
            Coroutine.Resume(Coroutine.Wait.EndOfFrame);
            FlushDestroys();
            if (s_QuitPending) { s_QuitPending = false; TryQuit(); }
        }

        static void FlushDestroys()
        {
            while (s_DestroyQueue.Count > 0)
            {
                var o = s_DestroyQueue[0];
                s_DestroyQueue.RemoveAt(0);
                Object.DestroyImmediate(o);
            }
        }

        static void TryQuit()
        {
            if (QuitRequested) return;
            if (!Application.AllowQuit()) return;
            QuitRequested = true;
            foreach (var b in s_Behaviours.ToArray()) if (b.isActiveAndEnabled) Call(b, For(b.GetType()).OnApplicationQuit);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            foreach (var go in GameObject.s_All.ToArray())
                if (go && go.transform.parent == null && !go.IsAsset) Object.DestroyImmediate(go);
        }

        // Steps in real time at the given rate until Application.Quit is accepted.
        public static void Run(int fps = 60)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double frame = 1.0 / Math.Max(1, fps);
            double last = -frame, next = 0;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
                next = Math.Max(next + frame, now);
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }
    }
}
