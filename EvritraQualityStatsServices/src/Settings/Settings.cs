/*
 * Keeps a machine id and a user id in the Windows registry, the first under the local-machine hive
 * and the second under the current-user hive, with a static in-memory copy of each. Getters read
 * the registry once and cache a non-null result; setters write to the registry first and then
 * update the cache. The first time the user id is read and found missing, a new GUID is created
 * and stored.
 */
using System;
using Microsoft.Win32;

namespace Evritra.QualityStats.Services.Settings
{
    internal static class Settings
    {
        #region Constants
        
        const string REGISTRY_SETTINGS_KEY = @"SOFTWARE\Evritra\Customer Feedback";
        const string REGISTRY_SETTINGS_REDIRECT_KEY = @"SOFTWARE\Wow6432Node\Evritra\Customer Feedback";
        const string SETTINGS_MACHINE_ID = "MachineId";
        const string SETTINGS_USER_ID = "UserId";

        #endregion

        #region Variables

        /// <summary>
        /// Null means not yet read; a missing MachineId value stays null, so each get reads the
        /// registry again.
        /// </summary>
        static string m_MachineId;
        static string m_UserId;

        #endregion

        #region Properties

        public static string MachineId
        {
            get
            {
                if (m_MachineId == null)
                {
                    m_MachineId = Read(SETTINGS_MACHINE_ID, false);
                }

                return m_MachineId;
            }

            set
            {
                Write(SETTINGS_MACHINE_ID, value, false);
                m_MachineId = value;
            }
        }

        public static string UserId
        {
            get
            {
                if (m_UserId == null)
                {
                    m_UserId = Read(SETTINGS_USER_ID, true);

                    if (m_UserId == null)
                    {
                        // generate additional unique Id 
                        string uniqueId = Guid.NewGuid().ToString("N");

                        // Going through the setter writes the new id to the registry, so later
                        // runs read back the same id; the "N" format is 32 hex digits without
                        // hyphens.
                        UserId = uniqueId;
                        m_UserId = uniqueId;
                    }
                }

                return m_UserId;
            }

            set
            {
                Write(SETTINGS_USER_ID, value, true);
                m_UserId = value;
            }
        }

        #endregion

        #region Registry

        static string Read(string name, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Per-user access and 32-bit processes use the plain key; a 64-bit process reaching
            // the machine hive uses the Wow6432Node path, which is where a 32-bit process's
            // redirected view of that key lives, so both bitnesses share one value.
            string keyPath = ((perUser) || (IntPtr.Size == 4)) ? REGISTRY_SETTINGS_KEY : REGISTRY_SETTINGS_REDIRECT_KEY;

            // Registry.GetValue returns null when the key is missing and the given default null
            // when the value is missing; the as-cast also turns a non-string value into null.
            return Registry.GetValue(
                (perUser ? @"HKEY_CURRENT_USER\" : @"HKEY_LOCAL_MACHINE\") + keyPath, name, null) as string;
        }

        static void Write(string name, string value, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            string keyPath = ((perUser) || (IntPtr.Size == 4)) ? REGISTRY_SETTINGS_KEY : REGISTRY_SETTINGS_REDIRECT_KEY;

            // CreateSubKey opens the key with write access, creating it if absent.
            using (RegistryKey k =
                (perUser ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(keyPath))
            {
                if (k != null)
                {
                    // Setting null removes the value, with no error if it was already absent.
                    if (value == null)
                    {
                        k.DeleteValue(name, false);
                    }
                    else
                    {
                        k.SetValue(name, value);
                    }

                    k.Close();
                }
            }
        }

        #endregion    
    }
}
