using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Common
{
    public static class UnityUtils
    {
        // The global update register: index 0 registers a per-frame callback, index 1 removes it.
        public static Func<Action, int, bool>[] globalUpdateRegister { get; private set; }

        public static void SetGlobalUpdateRegister(Func<Action, int, bool>[] regs)
        {
            globalUpdateRegister = regs;
        }

        // Names from below root down to cur, joined by '/', e.g. "level_2/sparkA"; empty for root.
        public static string GetHierarchyPathFrom(Transform cur, Transform root)
        {
            var names = new List<string>();
            for (Transform t = cur; t != null && t != root; t = t.parent)
            {
                names.Insert(0, t.name);
            }
            return string.Join("/", names);
        }

        // Components of type T on trans and its descendants down to depth levels below it,
        // inactive ones included, in hierarchy order.
        public static T[] GetComponentsInChildren<T>(Transform trans, int depth) where T : Component
        {
            var list = new List<T>();
            Collect(trans, depth, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform trans, int depth, List<T> list) where T : Component
        {
            list.AddRange(trans.GetComponents<T>());
            if (depth <= 0) return;
            for (int i = 0; i < trans.childCount; i++)
            {
                Collect(trans.GetChild(i), depth - 1, list);
            }
        }
    }

    public static class StringUtils
    {
        [ThreadStatic]
        static StringBuilder s_builder;

        // One builder per thread, cleared on each use.
        public static StringBuilder newStringBuilder
        {
            get
            {
                if (s_builder == null) s_builder = new StringBuilder();
                s_builder.Length = 0;
                return s_builder;
            }
        }
    }
}
