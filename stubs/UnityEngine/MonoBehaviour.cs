// Stand-in for UnityEngine.MonoBehaviour: Invoke/InvokeRepeating and coroutines run by the stand-in's frame loop (Engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal List<Engine.Invocation> m_invokes = new List<Engine.Invocation>();
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        public void Invoke(string methodName, float time) => m_invokes.Add(new Engine.Invocation(methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_invokes.Add(new Engine.Invocation(methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.Method == methodName);
        public bool IsInvoking(string methodName) => m_invokes.Exists(i => i.Method == methodName);
        public bool IsInvoking() => m_invokes.Count > 0;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine, this);
            m_coroutines.Add(c);
            // Unity runs a new coroutine at once, up to its first yield.
            Engine.StepCoroutine(c);
            return c;
        }
        public Coroutine StartCoroutine(string methodName) =>
            StartCoroutine((IEnumerator)GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null));
        public void StopCoroutine(Coroutine c) { if (c != null) { c.m_done = true; m_coroutines.Remove(c); } }
        public void StopCoroutine(IEnumerator routine) => m_coroutines.RemoveAll(c => c.m_routine == routine && (c.m_done = true));
        public void StopAllCoroutines() { foreach (var c in m_coroutines) c.m_done = true; m_coroutines.Clear(); }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator m_routine;
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_waitFor;
        internal bool m_done;
        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            m_routine = routine;
            m_owner = owner;
            if (routine != null) m_stack.Push(routine); else m_done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSecondsRealtime(float seconds) => m_seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => _predicate();
    }
}
