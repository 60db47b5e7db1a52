/*
 * Holds what one collector found: a map from each source file path to the zip folder it should go
 * in, plus the matched error lines grouped by category. Files are only recorded here, and nothing
 * in this class checks that a path exists or copies it.
 */
using System.Collections.Generic;
using System.IO;

namespace LGLite.Collectors
{
    /// <summary>
    /// Represents the results of a completed collector.
    /// </summary>
    public class CollectorResult
    {
        public Dictionary<string, string> Files { get; } = new Dictionary<string, string>();

        public ErrorMap Errors { get; } = new ErrorMap();

        /// <summary>
        /// Adds the specified file to the list of files to put into the zip file.
        /// </summary>
        /// <param name="pathOnDisk">The path of the file on disk.</param>
        /// <param name="targetDirectory">The directory in the zip file to put them in.</param>
        public void AddFile(string pathOnDisk, string targetDirectory)
        {
            // The map is keyed by source path, so adding the same file twice keeps one entry with
            // the last target directory.
            Files[pathOnDisk] = targetDirectory;
        }

        /// <summary>
        /// Recursively adds all files under the given path to copy.
        /// </summary>
        /// <param name="srcPath">The starting path to start iterating on.</param>
        /// <param name="destPath">The path in the zip file to place the files found. This will be destPath + subDirectoryNames.</param>
        /// <param name="recursive">Whether to include files in subdirectories.</param>
        public void AddDirectory(string srcPath, string destPath, bool recursive = true)
        {
            if (Directory.Exists(srcPath))
            {
                // Each level appends its own folder name. AddDirectory on C:\T\Run\Meta with
                // "Diagnostics/EventLogs" puts C:\T\Run\Meta\a.log under
                // Diagnostics/EventLogs/Meta and files in Meta\Sub under
                // Diagnostics/EventLogs/Meta/Sub. A missing srcPath adds nothing.
                string logFileDest = destPath + "/" + Path.GetFileName(srcPath);

                foreach (string logFile in Directory.EnumerateFiles(srcPath))
                {
                    AddFile(logFile, logFileDest);
                }

                if (recursive)
                {
                    foreach (string dir in Directory.EnumerateDirectories(srcPath))
                    {
                        AddDirectory(dir, logFileDest);
                    }
                }
            }
        }
    }
}
