// Replacement for the UnityThreadHelper plug-in: work queued from any thread runs on the main
// thread at the start of the next frame.
using System;
using System.Collections.Concurrent;
using UnityEngine;

public static class UnityThreadHelper
{
    public class ActionDispatcher
    {
        readonly ConcurrentQueue<Action> m_queue = new ConcurrentQueue<Action>();

        internal ActionDispatcher()
        {
            StandInPlayer.frameStarted += Run;
        }

        public void Dispatch(Action action)
        {
            m_queue.Enqueue(action);
        }

        void Run()
        {
            Action action;
            while (m_queue.TryDequeue(out action))
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    static readonly ActionDispatcher s_dispatcher = new ActionDispatcher();
    public static ActionDispatcher Dispatcher { get { return s_dispatcher; } }
}
