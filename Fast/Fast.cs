/*
 * Runs parameterless instance methods of a Form by name through reflection, with the form's layout
 * suspended during each call. Wrap caches the lookups and offers one wrapper per method name,
 * while Layout.Run takes event-handler arguments, calls the LayoutData wrapper and drops
 * re-entrant calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace Fast
{
    public static class Wrap
    {
        /// <summary>
        /// The key is the type's full name plus the method name, and a missing method is cached as
        /// null, so it is never searched for again.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> _cache =
            new Dictionary<string, MethodInfo>();
        static readonly Type[] _none = new Type[0];

        static MethodInfo Find(Type t, string name)
        {
            string key = t.FullName + "|" + name;
            MethodInfo m;
            if (_cache.TryGetValue(key, out m))
                return m;
            // The empty type array limits the match to overloads with no parameters.
            m = t.GetMethod(name,
                BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance, null, _none, null);
            _cache[key] = m;
            return m;
        }

        static void Run(object o, string name)
        {
            Form f = o as Form;
            if (f == null) return;
            MethodInfo m = Find(o.GetType(), name);
            if (m == null) return;
            // Layout resumes without an immediate relayout, even if the invoked method throws.
            f.SuspendLayout();
            try { m.Invoke(o, null); }
            finally { f.ResumeLayout(false); }
        }

        public static void Merge(object o)      { Run(o, "MergeRemote"); }
        public static void Refresh(object o)    { Run(o, "RefreshSyncTitle"); }
        public static void Deletes(object o)    { Run(o, "ApplyDeletes"); }
        public static void Sent(object o)       { Run(o, "MergeSent"); }
        public static void LayoutData(object o) { Run(o, "LayoutData"); }
    }

    // Resize handler: lays out data in one suspended-layout pass and
    // ignores re-entrant calls.
    public static class Layout
    {
        /// <summary>
        /// One static flag serves every form, so a pass running on any form blocks calls for the
        /// others.
        /// </summary>
        static bool _in;
        public static void Run(object sender, EventArgs e)
        {
            Form f = sender as Form;
            if (f == null || _in) return;
            _in = true;
            try { Wrap.LayoutData(f); }
            finally { _in = false; }
        }
    }
}
