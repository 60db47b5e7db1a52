/*
 * Migrates the install's library layout. A CoreData library under the install directory collects
 * asset bundles and third-party manifests from every other registered library. The app library is
 * registered and made the default, and registrations whose directories are gone are removed.
 * Third-party manifests whose launch files sit in UWP folders are deleted from CoreData. Most
 * steps take a transaction handle that is passed through to the Io and LibraryModel calls, and
 * caught failures come back as Error.ErrorMigratingSoftware. CreateCoreDataDir must run before
 * MigrateCoreData, which fails if the directory is missing.
 */
using Daybreak.Core;
using Daybreak.Library;
using Daybreak.Library.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using static Daybreak.Core.Lumberjack;

namespace Daybreak.SELDEREXLibraryService.Libraries
{
    public static class LibraryMigrator
    {
        /// <summary>
        /// The directory is created without a transaction and given the access rule from
        /// Io.GetAuthedUsersAccessRule. An existing directory is left unchanged, including its
        /// access rules.
        /// </summary>
        public static Error CreateCoreDataDir()
        {
            try
            {
                if (!Io.PathIsDirectory(null, CoreDataDirectory))
                {
                    Io.CreateDirectory(null, CoreDataDirectory);
                    var security = Directory.GetAccessControl(CoreDataDirectory);
                    security.AddAccessRule(Io.GetAuthedUsersAccessRule());
                    Directory.SetAccessControl(CoreDataDirectory, security);
                }
            }
            catch (Exception e)
            {
                Log(Severity.Error, $"Exception creating core data library!{Environment.NewLine}{e}");
                return Error.ErrorMigratingSoftware;
            }
            return Error.Success;
        }

        public static Error MigrateCoreData(IntPtr transaction)
        {
            try
            {
                if (!Io.PathIsDirectory(transaction, CoreDataDirectory))
                {
                    Log(Severity.Error, "Core data directory missing!");
                    return Error.ErrorMigratingSoftware;
                }
                // If CoreData is already a library, the call returns at once, so running it again
                // changes nothing.
                if (LibraryModel.IsLibrary(transaction, CoreDataDirectory))
                {
                    return Error.Success;
                }

                var coreDataLibrary = LibraryModel.CreateLibrary(transaction, CoreDataDirectory);
                Io.RecursivelyCreateDirectory(transaction, Path.Combine(CoreDataDirectory, "Software", "StoreAssets"));

                // An entry keyed CORE_DATA is skipped. Exceptions from one library are logged and
                // that library is skipped, so the others still migrate and the method still
                // returns Success.
                foreach (var entry in LibraryStore.ReloadLibraries())
                {
                    if (entry.Key == "CORE_DATA")
                    {
                        continue;
                    }
                    Log(Severity.Info, "Migrating core data from " + entry.Key);
                    try
                    {
                        MigrateCoreData(transaction, new Library.Library(entry.Value), new Library.Library(coreDataLibrary));
                    }
                    catch (Exception e)
                    {
                        Log(Severity.Error, $"Exception migrating core data from library {entry.Key}!{Environment.NewLine}{e}");
                    }
                }
            }
            catch (Exception e)
            {
                Log(Severity.Error, $"Exception migrating core data!{Environment.NewLine}{e}");
                return Error.ErrorMigratingSoftware;
            }
            return Error.Success;
        }

        /// <summary>
        /// With no initial app library configured, nothing changes. If creating it fails, the
        /// legacy Software directory is used instead. That fallback is outside any try block, so an
        /// exception from it reaches the caller.
        /// </summary>
        public static Error MigrateDirectComponent(IntPtr transaction)
        {
            LibraryModel appLibrary;
            var initialAppLibrary = Constants.GetInitialAppLibrary();
            if (initialAppLibrary == null)
            {
                Log(Severity.Info, "No initialAppLibrary provided - will not add default library");
                return Error.Success;
            }

            try
            {
                appLibrary = LibraryModel.CreateLibrary(transaction, initialAppLibrary);
            }
            catch (Exception e)
            {
                Log(Severity.Warning, $"Unable to create an app library in '{initialAppLibrary}'!  Falling back to {LegacySoftwareDirectory}.{Environment.NewLine}{e}");
                appLibrary = LibraryModel.CreateLibrary(transaction, LegacySoftwareDirectory);
            }

            try
            {
                bool alreadyKnown = false;
                var missingLibraries = new List<string>();
                // Missing libraries are collected here and deleted after the loop, not during the
                // enumeration.
                foreach (var entry in LibraryStore.Libraries)
                {
                    if (!LibraryModel.IsLibrary(transaction, entry.Value.Path))
                    {
                        Log(Severity.Warning, "Library " + entry.Key + "(" + entry.Value.Path + ") no longer exists");
                        missingLibraries.Add(entry.Key);
                    }
                    else if (entry.Value.Path == appLibrary.Path)
                    {
                        Log(Severity.Info, "Library path " + appLibrary.Path + " is already known. Setting to default.");
                        LibraryStore.SetDefaultLibrary(entry.Key);
                        alreadyKnown = true;
                    }
                }

                foreach (var key in missingLibraries)
                {
                    LibraryStore.DeleteLibrary(key);
                }

                if (!alreadyKnown)
                {
                    // AddLibrary returns the new entry's key, which is then set as the default.
                    LibraryStore.SetDefaultLibrary(LibraryStore.AddLibrary(appLibrary));
                }
            }
            catch (Exception e)
            {
                Log(Severity.Error, $"Exception completing Software library migration!{Environment.NewLine}{e}");
                return Error.ErrorMigratingSoftware;
            }
            return Error.Success;
        }

        /// <summary>
        /// Copies only asset bundles and third-party manifests. An asset bundle copies its install
        /// directory and its manifest, while a third-party package copies only its manifest. A
        /// failure on one file is logged and the loop moves on.
        /// </summary>
        private static void MigrateCoreData(IntPtr transaction, Library.Library from, Library.Library to)
        {
            foreach (var file in Io.EnumerateDirectoryContents(transaction, from.ManifestDirectory, "*.json"))
            {
                try
                {
                    if (file.IsDirectory)
                    {
                        continue;
                    }

                    var manifest = LibrarianOperation.DeserialiseManifest(transaction, file.FilePath);
                    if (manifest.PackageType != PackageKind.AssetBundle && !manifest.IsThirdParty)
                    {
                        Log(Severity.Debug, "Not migrating " + manifest.CanonicalName + ".");
                        continue;
                    }

                    Log(Severity.Debug, "Migrating core data " + manifest.CanonicalName + ".");
                    bool migrated = true;
                    try
                    {
                        if (manifest.PackageType == PackageKind.AssetBundle)
                        {
                            Io.InstallTrustedFile(transaction, from.InstallDirectoryForPackage(manifest), to.InstallDirectoryForPackage(manifest));
                        }
                        Io.InstallTrustedFile(transaction, from.InstallPathForPackageManifest(manifest.CanonicalName), to.InstallPathForPackageManifest(manifest.CanonicalName));
                    }
                    catch (Exception e)
                    {
                        Log(Severity.Error, $"Error migrating {manifest.CanonicalName}\n{e}");
                        migrated = false;
                    }

                    if (!migrated)
                    {
                        Log(Severity.Error, $"Failed to migrate {manifest.CanonicalName}.  [{Marshal.GetLastWin32Error()}]");
                    }
                }
                catch (Exception e)
                {
                    // This catch also covers manifests that fail to deserialise, so that file is
                    // skipped.
                    Log(Severity.Error, "Error while migrating " + file.FilePath + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Looks only at third-party manifests that are not asset bundles. A manifest is deleted
        /// when its launch file starts with either UWP folder, compared case-insensitively. Each
        /// delete failure is logged and the loop continues. Only an Io.IoException from enumeration
        /// or reading is caught, and the method returns Success whenever it returns.
        /// </summary>
        public static Error DeleteUWPManifests(IntPtr transaction)
        {
            var coreDataLibrary = new Library.Library(LibraryStore.Libraries["CORE_DATA"]);
            try
            {
                foreach (var file in Io.EnumerateDirectoryContents(transaction, coreDataLibrary.ManifestDirectory, "*.json"))
                {
                    if (file.IsDirectory)
                    {
                        continue;
                    }

                    Log(Severity.Debug, "Found file: " + file.FilePath);
                    var manifest = LibrarianOperation.DeserialiseManifest(transaction, file.FilePath);
                    if (!manifest.IsThirdParty || manifest.PackageType == PackageKind.AssetBundle)
                    {
                        continue;
                    }

                    if (manifest.LaunchFile.StartsWith(Constants.SpecialFolders.ProgramFilesUWPFolder, StringComparison.OrdinalIgnoreCase) ||
                        manifest.LaunchFile.StartsWith(Constants.SpecialFolders.WindowsUWPFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            Log(Severity.Info, "Deleting UWP app manifest " + manifest.CanonicalName + ".");
                            Io.DeleteFile(transaction, coreDataLibrary.InstallPathForPackageManifest(manifest.CanonicalName));
                        }
                        catch (Exception e)
                        {
                            Log(Severity.Error, $"Error deleting manifest for UWP app {manifest.CanonicalName}\n{e}");
                        }
                    }
                }
            }
            catch (Io.IoException e)
            {
                Log(Severity.Error, "Error deleting UWP manifests: " + e.Message);
            }
            return Error.Success;
        }

        /// <summary>
        /// The legacy Software directory is the fallback location for the app library in
        /// MigrateDirectComponent.
        /// </summary>
        private static readonly string LegacySoftwareDirectory = Path.Combine(Daybreak.Core.Constants.Paths.InstallDirectory, "Software");
        private static readonly string CoreDataDirectory = Path.Combine(Daybreak.Core.Constants.Paths.InstallDirectory, "CoreData");
    }
}
