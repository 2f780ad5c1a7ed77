/*
 * Keeps AutoSyncProperty entries addressable by string id, with add-or-update and removal by id or
 * by instance, and raises an event carrying the changed property.
 */
using System;
using System.Collections.Generic;
using Connect2.Models.Core;

namespace Connect2.Models
{
    public interface IAutoSyncCollection
    {
        IEnumerable<AutoSyncProperty> AutoSyncProperties { get; }

        event Action<AutoSyncProperty> AutoSyncPropertyChanged;
        void AddOrUpdate(AutoSyncProperty property);
        AutoSyncProperty Get(string id);
        void Remove(string id);
        void Remove(AutoSyncProperty property);
    }
}
