/*
 * Keeps one process-wide table of CoreContext objects keyed by ContextID, reached through Default,
 * which creates it on first use. Every read and write takes the same lock, so Add, Remove,
 * GetContext and Count each see the dictionary in a consistent state.
 */
using System.Collections.Generic;

namespace Connect2.Models.Core
{
    public class ContextCollection : IContextCollection
    {
        private ContextCollection()
        {
            Contexts = new Dictionary<string, CoreContext>();
        }

        private static ContextCollection _instance;

        public static ContextCollection Default
        {
            get
            {
                return _instance ?? (_instance = new ContextCollection());
            }
        }

        /// <summary>
        /// Keyed by ContextID and assigned only in the constructor.
        /// </summary>
        private IDictionary<string, CoreContext> Contexts;

        private object l = new object();

        public int Count
        {
            get
            {
                lock (l)
                {
                    return Contexts != null ? Contexts.Count : 0;
                }
            }
        }

        /// <summary>
        /// Adding a context whose ID is already present replaces the stored one, so the newest
        /// wins; a null ContextID makes the dictionary throw.
        /// </summary>
        public void Add(CoreContext context)
        {
            lock (l)
            {
                if (Contexts == null) return;

                if (Contexts.ContainsKey(context.ContextID))
                {
                    Contexts[context.ContextID] = context;
                    return;
                }

                Contexts.Add(new KeyValuePair<string, CoreContext>(context.ContextID, context));
            }
        }

        /// <summary>
        /// A null id makes ContainsKey throw ArgumentNullException; an unknown id is ignored.
        /// </summary>
        public void Remove(string id)
        {
            lock (l)
            {
                if (Contexts != null && Contexts.ContainsKey(id))
                {
                    Contexts.Remove(id);
                }
            }
        }

        /// <summary>
        /// Unlike the string overload, this one does nothing for a null context or a null
        /// ContextID.
        /// </summary>
        public void Remove(CoreContext context)
        {
            lock (l)
            {
                if (Contexts != null && context != null && context.ContextID != null && Contexts.ContainsKey(context.ContextID))
                {
                    Contexts.Remove(context.ContextID);
                }
            }
        }

        /// <summary>
        /// Returns null when the id is absent; a null id throws, as in Remove.
        /// </summary>
        public CoreContext GetContext(string id)
        {
            lock (l)
            {
                if (Contexts != null && Contexts.ContainsKey(id))
                {
                    return Contexts[id];
                }

                return null;
            }
        }
    }
}
