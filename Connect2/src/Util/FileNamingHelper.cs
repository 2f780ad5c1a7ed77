/*
 * Builds local paths for received items and keeps new names from colliding with existing files.
 * The Rebuild methods join a base folder from the shared Configuration with an optional root,
 * relative path, name and suffix. EnsureWithinDirectory then checks that the result still lies
 * under that base and throws UnauthorizedAccessException if it does not. Two of them,
 * RebuildAbsolutePath and RebuildAbsolutePathByMimeType, also create the missing folders.
 * GetNewName finds a free "name (n).ext" variant, and the suffix helpers add or remove a trailing
 * marker.
 */
using System;
using System.IO;
using CommonServiceLocator;

namespace Connect2.Util
{
    public class FileNamingHelper
    {
        /// <summary>
        /// Maximum length that GetNewName allows for a numbered name.
        /// </summary>
        internal const int MaxCharactersInPath = 259;

        public static string GetNewName(string originalFullName)
        {
            if (string.IsNullOrEmpty(originalFullName))
            {
                // Null and empty input both throw ArgumentNullException.
                throw new ArgumentNullException();
            }
            string dir = Path.GetDirectoryName(originalFullName);
            // When the folder has to be created, the code skips the early return and goes on to
            // numbering, so C:\new\a.txt comes back as C:\new\a (1).txt.
            if (!Directory.Exists(dir))
            {
                // A bare name such as "a.txt" has an empty directory, which Directory.Exists
                // rejects, so it ends up here and throws.
                if (string.IsNullOrEmpty(dir))
                {
                    throw new ArgumentNullException();
                }
                FileNamingHelper.CreateHierarchicalDir(dir);
            }
            else if (!File.Exists(originalFullName))
            {
                return originalFullName;
            }
            string filename = Path.GetFileNameWithoutExtension(originalFullName);
            string ext = Path.GetExtension(originalFullName);
            string repeat;
            int i = 0;
            do
            {
                i++;
                // Example: if C:\d\a.txt and C:\d\a (1).txt both exist, the loop tries (1), then
                // (2), and returns C:\d\a (2).txt. The separator is a literal backslash, not
                // Path.Combine.
                repeat = string.Format(@"{0}\{1} ({2}){3}", dir, filename, i, ext);
                // Shortens the base name by exactly the overflow. For example, a 262-character
                // candidate has an overflow of 3, so the last 3 characters of the name are cut and
                // the number and extension are kept.
                if (repeat.Length > MaxCharactersInPath)
                {
                    int exceed = repeat.Length - MaxCharactersInPath;
                    repeat = string.Format(@"{0}\{1} ({2}){3}", dir, filename.Substring(0, filename.Length - exceed), i, ext);
                }
            } while (File.Exists(repeat));
            return repeat;
        }

        public static string RemoveSpecifiedSuffixal(string fullname, string suffixal)
        {
            // Example: "a.txt.tmp" with ".tmp" gives "a.txt". A suffix found only in the middle of
            // the name leaves it unchanged.
            if (!fullname.Contains(suffixal))
            {
                return fullname;
            }
            var index = fullname.Length - suffixal.Length;
            // The end is compared case-insensitively.
            if (string.Compare(fullname.Substring(index), suffixal, true) == 0)
            {
                return fullname.Substring(0, index);
            }
            return fullname;
        }

        public static string AddSpecifiedSuffixal(string fullname, string suffixal)
        {
            // Plain concatenation with no separator, so ".tmp" turns "a.txt" into "a.txt.tmp".
            return fullname + suffixal;
        }

        public static string RebuildAbsolutePath(string name, string root, string ralativepath, string suffixal)
        {
            // Uses DefaultDir as the base.
            return RebuildAbsolutePath(false, name, root, ralativepath, suffixal);
        }

        /// <summary>
        /// As above, under DefaultPhoneFilesPath instead of DefaultDir when phoneFile is true.
        /// </summary>
        public static string RebuildAbsolutePath(bool phoneFile, string name, string root, string ralativepath, string suffixal)
        {
            var baseDir = phoneFile ? config.DefaultPhoneFilesPath : config.DefaultDir;
            var path = baseDir;
            if (!string.IsNullOrEmpty(root))
            {
                path = Path.Combine(path, root);
            }
            if (!string.IsNullOrEmpty(ralativepath))
            {
                path = Path.Combine(path, ralativepath);
            }
            // The folder is checked first and then the full name, so a name such as "..\x" is
            // caught even when root and relative path are fine. Folders are created only after
            // both checks pass.
            EnsureWithinDirectory(baseDir, path);
            var fullName = AddSpecifiedSuffixal(Path.Combine(path, name), suffixal);
            EnsureWithinDirectory(baseDir, fullName);
            if (!Directory.Exists(path))
            {
                // The boolean result is ignored.
                CreateHierarchicalDir(path);
            }
            return fullName;
        }

        /// <summary>
        /// The path of a phone media file: the Pictures, Music or Videos folder by MIME type (other
        /// files go to the phone-files folder), a subfolder named by the device ID, then the name
        /// and suffix. The same input gives the same path, so it also tells whether a file is
        /// already there. A name or ID leading out of the folder throws UnauthorizedAccessException.
        /// </summary>
        public static string RebuildAbsolutePathByMimeType(string name, string mediaStoreId, string remoteUserName, string remoteId, string mimeType, string suffixal)
        {
            string baseDir;
            // The match is on the start of the string, so "image/jpeg" goes to Pictures. A null
            // mimeType throws NullReferenceException.
            if (mimeType.StartsWith("image"))
            {
                baseDir = config.DefaultPicturesPath;
            }
            else if (mimeType.StartsWith("audio"))
            {
                baseDir = config.DefaultMusicPath;
            }
            else if (mimeType.StartsWith("video"))
            {
                baseDir = config.DefaultVideosPath;
            }
            else
            {
                baseDir = config.DefaultPhoneFilesPath;
            }

            // With no remoteId the file goes straight into the base folder.
            var path = string.IsNullOrEmpty(remoteId) ? baseDir : Path.Combine(baseDir, remoteId);
            EnsureWithinDirectory(baseDir, path);
            var fullName = AddSpecifiedSuffixal(Path.Combine(path, name), suffixal);
            // Checked against the device folder rather than the base, so a name cannot move into
            // another device's folder.
            EnsureWithinDirectory(path, fullName);
            if (!Directory.Exists(path))
            {
                // Creates every missing level of the path.
                Directory.CreateDirectory(path);
            }
            return fullName;
        }

        public static string RebuildChildrenFullName(string name, string rootName, string ralativepath)
        {
            // Uses DefaultDir as the root.
            return RebuildChildrenFullName(config.DefaultDir, name, rootName, ralativepath);
        }

        /// <summary>
        /// As above, under rootDir instead of DefaultDir.
        /// </summary>
        public static string RebuildChildrenFullName(string rootDir, string name, string rootName, string ralativepath)
        {
            // Empty parts are skipped. Path.Combine drops everything before a rooted part, so a
            // rootName of "C:\other" would give C:\other, which the final check rejects.
            var path = rootDir;
            if (!string.IsNullOrEmpty(rootName))
            {
                path = Path.Combine(path, rootName);
            }
            if (!string.IsNullOrEmpty(ralativepath))
            {
                path = Path.Combine(path, ralativepath);
            }
            if (!string.IsNullOrEmpty(name))
            {
                path = Path.Combine(path, name);
            }
            // Only validates the path; nothing is created on disk.
            EnsureWithinDirectory(rootDir, path);
            return path;
        }

        /// <summary>
        /// GetFullPath resolves ".." segments, and an empty argument stands for the current
        /// directory. Both sides get a trailing separator, so base C:\data does not accept
        /// C:\data2\x. A path equal to the base passes, and the comparison ignores case.
        /// </summary>
        private static void EnsureWithinDirectory(string baseDir, string path)
        {
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? Directory.GetCurrentDirectory() : baseDir).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? Directory.GetCurrentDirectory() : path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// Recurses up to the nearest existing ancestor, then creates each level on the way back.
        /// '\' and the platform's separator count. It returns false once none remains past index 0.
        /// </summary>
        public static bool CreateHierarchicalDir(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                return true;
            }
            // Only trailing backslashes are trimmed, so "C:\a\b\" is handled like "C:\a\b".
            folderPath = folderPath.TrimEnd(new char[]
            {
                '\\'
            });
            int lastSeparator = folderPath.LastIndexOfAny(new[] { '\\', Path.DirectorySeparatorChar });
            // Example: "C:" has no separator and returns false. The same happens for "\foo", whose
            // only separator is at index 0.
            if (lastSeparator <= 0)
            {
                return false;
            }
            if (FileNamingHelper.CreateHierarchicalDir(folderPath.Substring(0, lastSeparator)))
            {
                // Reached only after every ancestor exists, so each level is created from the root
                // downward.
                Directory.CreateDirectory(folderPath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if the file already exists. Otherwise it creates the file's folder, so
        /// "C:\a\b\f.txt" makes C:\a\b. Only '\' counts as a separator here.
        /// </summary>
        public static bool CreateHierarchicalDirOfFilePath(string filerPath)
        {
            if (File.Exists(filerPath))
            {
                return true;
            }
            int lastSeparator = filerPath.LastIndexOf(@"\");
            if (lastSeparator <= 0)
            {
                return false;
            }
            return FileNamingHelper.CreateHierarchicalDir(filerPath.Substring(0, lastSeparator));
        }

        /// <summary>
        /// Resolved once, when the type is initialised. Configuration must therefore be registered
        /// with the ServiceLocator before the class is first used; if it is not, the failure shows
        /// up as a TypeInitializationException.
        /// </summary>
        private static Configuration config = ServiceLocator.Current.GetInstance<Configuration>();
    }
}
