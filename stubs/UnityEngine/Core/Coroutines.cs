// Stand-in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    internal enum CoroutinePhase
    {
        FixedUpdate,
        Update,
        EndOfFrame,
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    /// <summary>
    /// Unity's WaitForSecondsRealtime derives from CustomYieldInstruction and exposes waitTime and
    /// keepWaiting. This stub is a plain yield instruction that holds only the seconds, and
    /// Coroutine.IsReady compares them against Time.realtimeSinceStartup, so it cannot be stepped
    /// as an IEnumerator or read back.
    /// </summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => _predicate();
    }

    /// <summary>
    /// Unity's AsyncOperation also has progress, priority, allowSceneActivation and a completed
    /// event. This stub carries only isDone, which coroutines that yield it poll during the Update
    /// phase.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private int _yieldFrame;
        private float _resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            _stack.Push(routine);
        }

        internal bool Done { get; private set; }

        internal void Stop()
        {
            Done = true;
            _stack.Clear();
            Owner?._coroutines.Remove(this);
        }

        internal bool IsReady(CoroutinePhase phase)
        {
            switch (_wait)
            {
                case WaitForEndOfFrame _:
                    return phase == CoroutinePhase.EndOfFrame;
                case WaitForFixedUpdate _:
                    return phase == CoroutinePhase.FixedUpdate;
                case WaitForSeconds _:
                    return phase == CoroutinePhase.Update && Time.time >= _resumeAt;
                case WaitForSecondsRealtime _:
                    return phase == CoroutinePhase.Update && Time.realtimeSinceStartup >= _resumeAt;
                case Coroutine other:
                    return phase == CoroutinePhase.Update && other.Done;
                case AsyncOperation operation:
                    return phase == CoroutinePhase.Update && operation.isDone;
                default:
                    return phase == CoroutinePhase.Update && Time.frameCount > _yieldFrame;
            }
        }

        // Runs the routine until its next yield; nested enumerators run in place.
        internal void Advance()
        {
            _wait = null;
            while (!Done)
            {
                if (_stack.Count == 0 || Owner == null || !Owner)
                {
                    Stop();
                    return;
                }
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, Owner);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                _yieldFrame = Time.frameCount;
                switch (yielded)
                {
                    case WaitForSeconds w:
                        _resumeAt = Time.time + w.Seconds;
                        break;
                    case WaitForSecondsRealtime r:
                        _resumeAt = Time.realtimeSinceStartup + r.Seconds;
                        break;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                }
                _wait = yielded;
                return;
            }
        }
    }
}
