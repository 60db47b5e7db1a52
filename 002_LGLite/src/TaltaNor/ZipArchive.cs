/*
 * Queues files for a diagnostic zip and writes them out. AddFile records each source with its path
 * inside the archive and refuses a second file with the same destination. SerializeToDisk adds a
 * small version log, picks an output folder, deletes any old archive of that name and writes each
 * queued file. It can also put the zip on the clipboard and open it. The queue persists until
 * ResetState, so one instance can be serialized again with the same items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using GarvaVo;

namespace TaltaNor
{
    /// <summary>
    /// Maps a source file to its entry name: the destination folder joined to the file name, with
    /// backslashes turned into forward slashes. For example, ('C:\logs\a.txt', 'Service') gives
    /// 'Service/a.txt', and an empty folder gives 'a.txt'. A missing source leaves all three fields
    /// empty.
    /// </summary>
    class ZipItemInfo
    {
        public string Source = String.Empty;
        public string DestinationFolder = String.Empty;
        public string Destination = String.Empty;

        public ZipItemInfo(string _source, string _destinationFolder)
        {
            if (File.Exists(_source))
            {
                Source = _source;
                string sourceFileName = System.IO.Path.GetFileName(Source);

                DestinationFolder = _destinationFolder;
                Destination = Path.Combine(DestinationFolder, sourceFileName);
                Destination = Destination.Replace(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);       // String Between "\" in Windows or "/" in *Nix
            }
        }
    }

    class ZipArchive
    {
        /// <summary>
        /// Duplicate-check keys of the form destPath + '/' + file name, kept in step with zipItems.
        /// </summary>
        private List<string> lstDestinationFiles;
        private List<ZipItemInfo> zipItems;

        // Temporary File Name To Add to the List of Files To Archive
        private string tempNameForTaltaNorVersionLog = "TaltaNorVersion.log";
        // Appends Timestamp to Filename (Before Extension)
        bool bAppendTimestampToFileName = true;

        public ZipArchive()
        {
            ResetState();
        }

        public void SetAppendTimestampToFilename(bool bAppendTimestamp)
        {
            bAppendTimestampToFileName = bAppendTimestamp;
        }

        /// <summary>
        /// By default, marks the source read-only before queueing and places it at the archive
        /// root. The duplicate check uses the key 'strDestPath/filename', e.g. '/a.txt' for the
        /// root. Two sources sharing a file name and destination folder therefore collide, and the
        /// second call returns false.
        /// </summary>
        public bool AddFile(string strSrcPath, string strDestPath = "", bool bMarkReadOnly = true)
        {
            // File Exists or List is Null -> Drop Out
            if (zipItems == null || !File.Exists(strSrcPath))
            {
                return false;
            }

            try
            {
                if (bMarkReadOnly)
                {
                    // Runs before the duplicate check, so a rejected file is still left read-only.
                    SharedUtilities.FileMarkReadOnly(strSrcPath);
                }

                string ZippedDestinationFile = strDestPath + @"/" + Path.GetFileName(strSrcPath);

                // Bail Out Since File Has Already Been Added to the Queue
                if (lstDestinationFiles.Contains(ZippedDestinationFile))
                {
                    Console.WriteLine("ERR - Unable to add (Src: {0}) as (Dest: {1})", strSrcPath, ZippedDestinationFile);
                    return false;
                }

                // Add In File
                zipItems.Add(new ZipItemInfo(strSrcPath, strDestPath));
                lstDestinationFiles.Add(ZippedDestinationFile);
            }
            catch (Exception)
            {
                // Exception Occurred - File Was Not Queued
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts a fresh queue; the timestamp setting is left as it was.
        /// </summary>
        public void ResetState()
        {
            // Reset Files
            zipItems = new List<ZipItemInfo>();
            lstDestinationFiles = new List<string>();
        }

        /// <summary>
        /// Writes the creation time and tool version into a fixed temp file and queues it at the
        /// archive root.
        /// </summary>
        protected void AddTaltaNorVersionFile()
        {
            // Create File That List Date of Creation and Version of Log Gatherer
            string result = "Date Created = " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string taltaNorVersion = "Log Gatherer Version = " + LGLite.Constants.Version.LGLiteVersionString;

            string logFile = Path.Combine(Path.GetTempPath(), tempNameForTaltaNorVersionLog);

            // Remove Read Only Flag Before Creating and Modifying File
            if (File.Exists(logFile))
            {
                // AddFile marks this file read-only, so a later run must clear the flag or the
                // overwrite below would fail.
                File.SetAttributes(logFile, File.GetAttributes(logFile) & ~FileAttributes.ReadOnly);
            }

            using (StreamWriter writer = new StreamWriter(logFile, false))
            {
                writer.WriteLine(result);
                writer.WriteLine(taltaNorVersion);
                writer.Close();
            }

            // If an earlier serialization already queued this entry, AddFile returns false. The
            // archive still gets the rewritten content, because sources are read only when the zip
            // is written.
            AddFile(logFile);
        }

        public string SerializeToDisk(string strBaseFilename, bool bShowSuccessDialogBox = false, bool useDesktop = false)
        {
            if (zipItems != null)
            {
                // Create Version Tag Log
                AddTaltaNorVersionFile();

                // Example: base 'Logs' with timestamps on gives 'Logs_<stamp>.zip'. The '.zip'
                // test runs after the stamp is added, so a base that already ends in '.zip' avoids
                // a second extension only when timestamps are off.
                string filename = strBaseFilename;
                if (bAppendTimestampToFileName)
                {
                    filename = filename + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                }
                if (!filename.ToLower().EndsWith(@".zip"))
                {
                    filename = filename + @".zip";
                }

                // First Try to Save to Desktop If User Requests It
                if (useDesktop)
                {
                    filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), filename);
                }
                // Check If Folder Has Write Access
                else if (DoesFolderHaveWriteAccess(Directory.GetCurrentDirectory()) && !IsFolderUnderProgramFilesDirectory(Directory.GetCurrentDirectory()))
                {
                    // The current directory is used only when a probe write succeeds and it is not
                    // under Program Files or the system folders; otherwise the temp folder is the
                    // fallback.
                    filename = Path.Combine(Directory.GetCurrentDirectory(), filename);
                }
                // Just Write it On Temp Folder As Last Resort
                else
                {
                    filename = Path.Combine(Path.GetTempPath(), filename);
                }

                // Clean Up Previous Files
                try
                {
                    // ZipFile.Open in Create mode fails if the file already exists, so any old
                    // archive of this name is removed first; a failed delete is ignored.
                    File.Delete(filename);

                }
                catch (Exception)
                {
                }

                Console.WriteLine("Archiving Diagnostic Logs (" + filename + ") ... ");
                SerializeItems(filename);

                if (File.Exists(filename) & bShowSuccessDialogBox)
                {
                    // Clipboard access needs an STA thread, as WinForms requires.
                    System.Windows.Forms.Clipboard.SetFileDropList(new StringCollection { filename });
                }
                Console.WriteLine("Archiving Diagnostic Logs (" + filename + ") ... Done");

                if (bShowSuccessDialogBox)
                {
                    SharedUtilities.AutoOpenFile(filename);
                    MessageBox.Show("Diagnostic log is now in Clipboard and is also available in \"" + filename + "\". \r\n\r\nPlease send this file to Oculus, along with any context or other information that you can provide.", "PriveNo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Returns the full archive path; an empty string comes back only when the queue is
                // null.
                return filename;
            }
            return "";
        }

        /// <summary>
        /// Tests write access by creating a probe file, writing one byte and deleting it; any
        /// exception means no access.
        /// </summary>
        private bool DoesFolderHaveWriteAccess(string strFolderName)
        {
            bool bSuccessfullyWrote = false;
            try
            {
                if (System.IO.Directory.Exists(strFolderName))
                {
                    string p = Path.Combine(strFolderName, "temp.txt.log");
                    using (FileStream fs = new FileStream(p, FileMode.CreateNew, FileAccess.Write))
                        fs.WriteByte(0xff);

                    if (File.Exists(p))
                    {
                        File.Delete(p);
                        bSuccessfullyWrote = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return (bSuccessfullyWrote);
        }

        private bool IsFolderUnderProgramFilesDirectory(string strFolderName)
        {
            bool bUnderProgramFilesDirectory = false;

            if (System.IO.Directory.Exists(strFolderName))
            {
                // Case-sensitive substring tests against both Program Files folders and both
                // system folders; a folder that does not exist counts as not under them.
                if (strFolderName.Contains(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)) ||
                    strFolderName.Contains(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) ||
                    strFolderName.Contains(Environment.GetFolderPath(Environment.SpecialFolder.System)) ||
                    strFolderName.Contains(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)))
                {
                    bUnderProgramFilesDirectory = true;
                }
            }
            return bUnderProgramFilesDirectory;
        }

        private void SerializeItems(string strFilename)
        {
            // Exceptions from creating the archive file itself are not caught in this method.
            using (System.IO.Compression.ZipArchive za = System.IO.Compression.ZipFile.Open(strFilename, ZipArchiveMode.Create))
            {
                try
                {
                    foreach (ZipItemInfo zipItem in zipItems)
                    {
                        try
                        {
                            // The direct path reads the source file itself. If it throws, for
                            // instance on a file another process holds open for writing, the
                            // shared-stream fallback below is tried.
                            za.CreateEntryFromFile(zipItem.Source, zipItem.Destination, CompressionLevel.Optimal);
                            continue;
                        }
                        catch (Exception) { }

                        try
                        {
                            // https://github.com/dotnet/corefx/issues/16143
                            using (FileStream fileStreamSource = new FileStream(zipItem.Source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                            using (Stream s = za.CreateEntry(zipItem.Destination, CompressionLevel.Optimal).Open())
                            {
                                // The source is opened before the entry is created, so a file that
                                // cannot be opened throws before any empty entry exists. Per-file
                                // errors are logged and the loop moves on to the next item.
                                fileStreamSource.CopyTo(s);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("ERR: Failed in archiving the file - " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERR: Failed in archiving the file - " + ex.Message);
                }
            }
        }
    }
}
