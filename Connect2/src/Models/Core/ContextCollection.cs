/*
 * Keeps one shared registry of CoreContext objects keyed by ContextID, reached through the lazily
 * created Default instance. Count, Add, both Remove overloads and GetContext take the same lock
 * object, so those members read and change the dictionary one caller at a time. When Add meets an
 * ID that is already stored, the target device's RunToken decides between merging the old
 * context's transfers into the new one and cancelling them. In both cases the new context then
 * replaces the stored one.
 */
using System;
using System.Collections.Generic;

namespace Connect2.Models.Core
{
    public class ContextCollection : IContextCollection
    {
        private static ContextCollection _instance;

        public static ContextCollection Default => _instance ?? (_instance = new ContextCollection());

        private IDictionary<string, CoreContext> Contexts;
        /// <summary>
        /// Lock object taken by Count, Add, both Remove overloads and GetContext.
        /// </summary>
        private object l = new object();

        private ContextCollection()
        {
            this.Contexts = new Dictionary<string, CoreContext>();
        }

        public int Count
        {
            get
            {
                lock (l)
                {
                    return this.Contexts != null ? this.Contexts.Count : 0;
                }
            }
        }

        /// <summary>
        /// Requires a non-null context with a non-null ContextID, since Dictionary.ContainsKey
        /// throws ArgumentNullException on a null key.
        /// </summary>
        public void Add(CoreContext context)
        {
            lock (l)
            {
                if (this.Contexts != null)
                {
                    if (this.Contexts.ContainsKey(context.ContextID))
                    {
                        // An equal RunToken means the same running session of the device has come
                        // back, so its transfers carry over; a different token means a new
                        // session, and the old transfers are cancelled.
                        if (this.Contexts[context.ContextID].TargetDevice.RunToken == context.TargetDevice.RunToken)
                        {
                            //is same device merge the files transfering context
                            context.MergeOtherContext(this.Contexts[context.ContextID]);
                        }
                        else
                        {
                            Contexts[context.ContextID].CancelAllOngoingTransferItems();
                        }
                        this.Contexts[context.ContextID] = context;
                    }
                    else
                    {
                        this.Contexts.Add(context.ContextID, context);
                    }
                }
            }
        }


        /// <summary>
        /// Returns true only when a context is stored under deviceId and its device's RunToken
        /// compares equal to runToken.
        /// </summary>
        public bool IsReconnectedDevice(string deviceId, string runToken)
        {
            //because of context will life more than device object so before a disconnected device unregister,it shall deal with all files before device replaces.
            if (this.Contexts.ContainsKey(deviceId))
            {
                // A null stored token makes the ?. expression null, which is not equal to 0, so
                // the method returns false.
                if (this.Contexts[deviceId].TargetDevice.RunToken?.CompareTo(runToken) == 0)
                {
                    return true;
                }
            }
            return false;
        }


        public void Remove(string id)
        {
            lock (l)
            {
                if (this.Contexts != null && this.Contexts.ContainsKey(id))
                {
                    this.Contexts.Remove(id);
                }
            }
        }

        /// <summary>
        /// Unlike Remove(string), this tolerates a null context or a null ContextID and does
        /// nothing in those cases.
        /// </summary>
        public void Remove(CoreContext context)
        {
            lock (l)
            {
                if (this.Contexts != null && context != null && context.ContextID != null && this.Contexts.ContainsKey(context.ContextID))
                {
                    this.Contexts.Remove(context.ContextID);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown id, but a null id still throws from ContainsKey.
        /// </summary>
        public CoreContext GetContext(string id)
        {
            lock (l)
            {
                if (this.Contexts != null && this.Contexts.ContainsKey(id))
                {
                    return this.Contexts[id];
                }
                return null;
            }
        }
    }
}
