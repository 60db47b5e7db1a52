/*
 * Holds a library's root path and moves it to and from a registry key's Path value. IsLibrary
 * treats a folder as a library when its Manifests, Downloads and Software subfolders all exist.
 * CreateLibrary normalises the path, creates those folders within the given transaction, and
 * returns a model for the path.
 */
using System.Linq;
using System.IO;
using Daybreak.Core;
using Daybreak.Util;
using Microsoft.Win32;

namespace Daybreak.Library.Models
{
    public class LibraryModel
    {
        public readonly string Path;

        public LibraryModel(string path)
        {
            Path = path;
        }

        public LibraryModel(RegistryKey key) : this(key.GetStringValue("Path"))
        {
        }

        public void SerialiseTo(RegistryKey key)
        {
            key.SetValue("Path", Path, RegistryValueKind.String);
        }

        private static readonly string[] RequiredDirectories = { "Manifests", "Downloads", "Software" };

        public static bool IsLibrary(nint? transaction, string path)
        {
            return RequiredDirectories.All(folder => Io.PathIsDirectory(transaction, System.IO.Path.Combine(path, folder)));
        }

        public static LibraryModel CreateLibrary(nint transaction, string path)
        {
            path = Io.NormalisePath(path);
            // Folders are created only when at least one is missing; in that case
            // RecursivelyCreateDirectory is called for all three, including any that already
            // exist.
            if (!IsLibrary(transaction, path))
            {
                foreach (string folder in RequiredDirectories)
                {
                    Io.RecursivelyCreateDirectory(transaction, System.IO.Path.Combine(path, folder));
                }
            }

            // This is logged even when the folders already existed and nothing was created.
            Lumberjack.Log(Lumberjack.Severity.Debug, $"Created library {path}.");
            return new LibraryModel(path);
        }
    }
}
