// Stand-in for the Unity engine (UnityEngine): coroutines and the things they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>
    /// Unity's CustomYieldInstruction is also an IEnumerator whose MoveNext returns keepWaiting;
    /// this stub's is not, so only the coroutine scheduler reads keepWaiting.
    /// </summary>
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double until;
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTimeExact + time; }
        public override bool keepWaiting => Time.unscaledTimeExact < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        int resumeFrame;
        double resumeTime;
        object waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            owner.coroutines.Remove(this);
        }

        // Whether the thing it waits on lets it go on in this frame.
        internal bool Ready()
        {
            if (done) return false;
            if (Time.frameCount < resumeFrame) return false;
            if (Time.timeExact < resumeTime) return false;
            switch (waitingOn)
            {
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction y: return !y.keepWaiting;
            }
            return true;
        }

        internal void Step()
        {
            waitingOn = null;
            resumeTime = 0;
            while (stack.Count > 0 && !done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Engine.ReportException(e);
                    Stop();
                    return;
                }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var current = top.Current;
                resumeFrame = Time.frameCount + 1;
                switch (current)
                {
                    case null: return;
                    case WaitForSeconds w: resumeTime = Time.timeExact + w.seconds; return;
                    case Coroutine c: waitingOn = c; if (c.done) continue; return;
                    case CustomYieldInstruction y: waitingOn = y; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    case AsyncOperation op: waitingOn = op; return;
                    default: return;
                }
            }
            if (stack.Count == 0) Stop();
        }
    }
}
