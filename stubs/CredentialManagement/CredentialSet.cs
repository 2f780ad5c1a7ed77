// Stands in for CredentialManagement's CredentialSet (the Windows CredEnumerate call): the stored
// credentials whose target matches a filter, read from the stand-in's store folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace CredentialManagement
{
    /// <summary>
    /// The credentials whose target matches <see cref="Target"/>; a trailing '*' matches any rest.
    /// </summary>
    public class CredentialSet : List<Credential>, IDisposable
    {
        public CredentialSet(string target)
        {
            Target = target;
        }

        public string Target { get; set; }

        public CredentialSet Load()
        {
            Clear();
            if (!Directory.Exists(Credential.StoreFolder))
            {
                return this;
            }

            foreach (var file in Directory.GetFiles(Credential.StoreFolder))
            {
                var credential = new Credential { Target = Uri.UnescapeDataString(Path.GetFileName(file)) };
                if (IsMatch(credential.Target) && credential.Load())
                {
                    Add(credential);
                }
            }

            return this;
        }

        public void Dispose()
        {
        }

        private bool IsMatch(string target)
        {
            if (Target.EndsWith("*"))
            {
                return target.StartsWith(Target.Substring(0, Target.Length - 1), StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(target, Target, StringComparison.OrdinalIgnoreCase);
        }
    }
}
