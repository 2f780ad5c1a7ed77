/*
 * Keeps the auto-sync entries in a list that is loaded on first use from a JSON string in the
 * application settings and written back after each change. Entries are matched by ID. AddOrUpdate
 * either copies Action and Kinds onto the stored entry or appends the new one. It then raises
 * AutoSyncPropertyChanged with the passed object and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connect2.Models;
using Connect2.Properties;
using Connect2.Util;

namespace Connect2.Util
{
    public class AutoSyncSettingManager : IAutoSyncCollection
    {
        private IList<AutoSyncProperty> settings;

        public IEnumerable<AutoSyncProperty> AutoSyncProperties
        {
            get
            {
                if (settings == null)
                {
                    // A missing or unreadable JSON value makes FromJson return null, and the next
                    // check replaces that with an empty list, so this getter never returns null.
                    settings = Convertor.FromJson<IList<AutoSyncProperty>>(Settings.Default.AutoSyncSetting);
                }

                if (settings == null)
                {
                    settings = new List<AutoSyncProperty>();
                }

                return settings;
            }
        }

        public void AddOrUpdate(AutoSyncProperty property)
        {
            // Reading AutoSyncProperties here also makes sure settings is loaded before the Add in
            // the else branch uses it.
            if (AutoSyncProperties.Any(d => d.ID.Equals(property.ID)))
            {
                var p = AutoSyncProperties.FirstOrDefault(d => d.ID.Equals(property.ID));

                // The stored instance is changed in place, so any references callers already hold
                // see the new Action and Kinds.
                p.Action = property.Action;
                p.Kinds = property.Kinds;
            }
            else
            {
                settings.Add(property);
            }

            //notify the device to update sync settings
            AutoSyncPropertyChanged?.Invoke(property);

            Save();
        }

        public AutoSyncProperty Get(string id)
        {
            return AutoSyncProperties.FirstOrDefault(d => d.ID.Equals(id));
        }

        public void Remove(AutoSyncProperty property)
        {
            // Removal saves but, unlike AddOrUpdate, raises no AutoSyncPropertyChanged.
            if (property == null || settings == null)
            {
                return;
            }

            settings.Remove(property);

            Save();
        }

        public void Remove(string id)
        {
            AutoSyncProperty p = AutoSyncProperties.FirstOrDefault(d => d.ID.Equals(id));
            this.Remove(p);
        }

        private void Save()
        {
            Settings.Default.AutoSyncSetting = Convertor.ToJson(settings);
            Settings.Default.Save();
        }

        public event Action<AutoSyncProperty> AutoSyncPropertyChanged;
    }
}
