// Stand-in for Unity's coroutine machinery (Unity engine): Coroutine, yield instructions, AsyncOperation and the per-frame scheduler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int lastStepFrame;
        internal bool done;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }

        public override void Reset() { until = -1f; }
    }

    public class AsyncOperation : YieldInstruction
    {
        private readonly int doneAtFrame;
        internal AsyncOperation() { doneAtFrame = int.MaxValue; }
        internal AsyncOperation(int doneAtFrame) { this.doneAtFrame = doneAtFrame; }

        public virtual bool isDone => Time.frameCount >= doneAtFrame;

        /// <summary>Blocks until the operation can end (web requests); frame-bound operations just report.</summary>
        internal virtual void WaitForEnd() { }
    }

    internal static class Coroutines
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.IsAlive || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.owner == owner && ((co != null && c == co) || (routine != null && c.root == routine))) Finish(c);
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (ReferenceEquals(c.owner, owner)) Finish(c);
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            running.Remove(co);
        }

        internal static void StepAll()
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done) continue;
                if (!co.owner.IsAlive) { Finish(co); continue; }
                if (co.lastStepFrame >= Time.frameCount) continue;
                if (!Ready(co)) continue;
                Advance(co);
            }
        }

        private static bool Ready(Coroutine co)
        {
            // Any yielded value without a case here, null included, resumes the routine on the
            // next frame StepAll runs, so such a yield instruction waits one frame whatever it
            // would wait in Unity.
            switch (co.waitingOn)
            {
                case CustomYieldInstruction cyi:
                    return !cyi.keepWaiting;
                case AsyncOperation op:
                    op.WaitForEnd();
                    return op.isDone;
                case Coroutine other:
                    return other.done;
                default:
                    return true;
            }
        }

        private static void Advance(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            co.waitingOn = null;
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingOn = y;
                // A custom instruction that is already satisfied still waits one frame, like Unity.
                return;
            }
        }

        internal static void Clear() => running.Clear();
    }
}
