/*
 * Keeps callbacks sorted by orderId and runs each once per Update call, logging any exception and
 * going on to the next. Update walks a copy of the list, so callbacks added during a pass first
 * run on the next one, and ones removed during a pass may still run in it.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Launcher
{
    // Per-frame callbacks, run in order of orderId (equal ids in order of registration).
    public class UpdateCallbackGroup
    {
        struct Entry
        {
            public Action func;
            public int orderId;
        }

        readonly List<Entry> m_entries = new List<Entry>();

        public int Count { get { return m_entries.Count; } }

        public void Register(Action func, int orderId)
        {
            int i = m_entries.Count;
            while (i > 0 && m_entries[i - 1].orderId > orderId) i--;
            m_entries.Insert(i, new Entry { func = func, orderId = orderId });
        }

        public bool Unregister(Action func, int orderId)
        {
            // Both delegate and id must match, and only the first match goes, so a callback
            // registered twice needs two calls.
            int i = m_entries.FindIndex(e => e.func == func && e.orderId == orderId);
            if (i < 0) return false;
            m_entries.RemoveAt(i);
            return true;
        }

        // Runs each callback once; returns how many remain registered.
        public int Update()
        {
            foreach (var entry in m_entries.ToArray())
            {
                try
                {
                    entry.func();
                }
                catch (Exception e)
                {
                    ULogFile.sharedInstance.LogException(e);
                }
            }
            return m_entries.Count;
        }
    }
}
