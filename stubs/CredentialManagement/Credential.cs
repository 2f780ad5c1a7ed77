// Stands in for CredentialManagement's Credential, a wrapper of the Windows Credential Manager,
// which exists on Windows only. It holds just the members Connect2's SecureManager calls and keeps
// each credential as one file under the user's profile, named after its target.
using System;
using System.IO;
using System.Text;

namespace CredentialManagement
{
    /// <summary>
    /// One stored secret, found by its <see cref="Target"/>.
    /// </summary>
    public class Credential : IDisposable
    {
        public string Target { get; set; }

        public string Password { get; set; }

        public CredentialType Type { get; set; }

        public PersistanceType PersistanceType { get; set; }

        /// <summary>
        /// The folder that holds one file per credential.
        /// </summary>
        internal static string StoreFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManagement");
            }
        }

        public bool Exists()
        {
            return File.Exists(FilePath(Target));
        }

        public bool Save()
        {
            Directory.CreateDirectory(StoreFolder);
            File.WriteAllText(FilePath(Target), Password ?? string.Empty, Encoding.UTF8);
            return true;
        }

        /// <summary>
        /// Reads the password of <see cref="Target"/>; false, with Password unchanged, when none is stored.
        /// </summary>
        public bool Load()
        {
            if (!Exists())
            {
                return false;
            }

            Password = File.ReadAllText(FilePath(Target), Encoding.UTF8);
            return true;
        }

        public bool Delete()
        {
            if (!Exists())
            {
                return false;
            }

            File.Delete(FilePath(Target));
            return true;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The file of a target; the name is the escaped target, so any target makes one plain file name.
        /// </summary>
        internal static string FilePath(string target)
        {
            if (string.IsNullOrEmpty(target))
            {
                throw new InvalidOperationException("Target must be set.");
            }

            return Path.Combine(StoreFolder, Uri.EscapeDataString(target));
        }
    }
}
