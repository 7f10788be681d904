// Stand-in for UnityEngine's MonoBehaviour, coroutines and yield instructions (no Unity here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine returns null in this stub, unlike Unity, which throws
            // NullReferenceException.
            if (routine == null) return null;
            if (m_Destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in Coroutine.s_Running.ToArray()) if (c.m_Owner == this && c.m_Root == routine) c.Stop();
        }
        public void StopAllCoroutines() => Coroutine.StopAll(this);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_End;
        public WaitForSecondsRealtime(float time) { m_End = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_End;
    }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();
        internal enum Wait { Frame, Seconds, EndOfFrame, Other }
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        Wait m_Wait;
        int m_YieldFrame;
        double m_ResumeAt;
        Coroutine m_WaitFor;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            s_Running.Add(c);
            c.Advance();
            return c;
        }
        internal void Stop() { m_Done = true; s_Running.Remove(this); }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in s_Running.ToArray()) if (c.m_Owner == owner) c.Stop();
        }

        // Resumes every coroutine whose wait of this kind is over (called by EngineLoop in its phases).
        internal static void Resume(Wait phase)
        {
            foreach (var c in s_Running.ToArray())
            {
                if (c.m_Done) continue;
                if (!c.m_Owner || !c.m_Owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready(phase)) c.Advance();
            }
        }
        bool Ready(Wait phase)
        {
            if (Time.frameCount <= m_YieldFrame && m_Wait != Wait.EndOfFrame) return false;
            switch (m_Wait)
            {
                case Wait.Frame: return phase == Wait.Frame;
                case Wait.Seconds: return phase == Wait.Frame && Time.timeAsDouble >= m_ResumeAt;
                case Wait.Other: return phase == Wait.Frame && (m_WaitFor == null || m_WaitFor.m_Done);
                default: return phase == m_Wait;
            }
        }

        void Advance()
        {
            while (!m_Done)
            {
                var top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count > 0) continue;
                    Stop();
                    // Whoever waits on this coroutine goes on at once.
                    foreach (var c in s_Running.ToArray()) if (c.m_WaitFor == this && !c.m_Done) c.Advance();
                    return;
                }
                m_YieldFrame = Time.frameCount;
                m_WaitFor = null;
                switch (top.Current)
                {
                    case WaitForSeconds ws: m_Wait = Wait.Seconds; m_ResumeAt = Time.timeAsDouble + ws.m_Seconds; return;
                    case WaitForEndOfFrame _: m_Wait = Wait.EndOfFrame; return;
                    case Coroutine co: m_Wait = Wait.Other; m_WaitFor = co; return;
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    default: m_Wait = Wait.Frame; return;
                }
            }
        }
    }
}
