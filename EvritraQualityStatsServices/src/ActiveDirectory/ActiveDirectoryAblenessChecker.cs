namespace Evritra.QualityStats.Services.ActiveDirectory
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;

    internal enum ActiveDirectoryResults
    {
        NotSet,
        Enabled,
        Disabled
    }

    /// <summary>
    /// Reads a setting that Group Policy has pushed into the registry.
    /// </summary>
    internal static class ActiveDirectoryAblenessChecker
    {
        private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\QualityStats";

        /// <summary>
        /// The pair's value is NotSet when the policy has no such value, Enabled for "Enabled" or a
        /// DWORD 1, and Disabled for anything else.
        /// </summary>
        public static KeyValuePair<string, ActiveDirectoryResults> GetSettingValue(string settingName)
        {
            object value = Registry.GetValue(PolicyKey, settingName, null);
            ActiveDirectoryResults result = ActiveDirectoryResults.NotSet;
            if (value != null)
            {
                bool enabled = value.ToString().Equals("Enabled", StringComparison.OrdinalIgnoreCase) || value.ToString() == "1";
                result = enabled ? ActiveDirectoryResults.Enabled : ActiveDirectoryResults.Disabled;
            }
            return new KeyValuePair<string, ActiveDirectoryResults>(settingName, result);
        }
    }
}
