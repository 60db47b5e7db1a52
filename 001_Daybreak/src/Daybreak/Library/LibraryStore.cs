/*
 * Keeps a process-wide map from library ids to LibraryModel, mirrored from the subkeys of a
 * Libraries key in the current user's 64-bit registry view. Each mutating call writes to the
 * registry and then calls ReloadLibraries, so the static map is rebuilt from the registry rather
 * than patched in place. Registry errors inside these methods are caught and logged rather than
 * thrown. Callers therefore get no failure signal beyond the log and a possibly stale or partial
 * map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Daybreak.Library.Models;
using Microsoft.Win32;

namespace Daybreak.Library
{
    public class LibraryStore
    {
        /// <summary>
        /// Null until ReloadLibraries first runs. AddLibrary reads it to avoid key collisions, so a
        /// load must happen before AddLibrary is called.
        /// </summary>
        public static Dictionary<string, LibraryModel> Libraries { get; private set; }

        public static Dictionary<string, LibraryModel> ReloadLibraries()
        {
            // The map is replaced before the registry is read. If that read throws, Libraries
            // keeps only the entries added before the failure, and CORE_DATA is not added.
            Libraries = new Dictionary<string, LibraryModel>();

            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    // CreateSubKey creates the key when it is absent instead of returning null, so
                    // an empty registry yields a map holding only CORE_DATA.
                    using (var subKey = baseKey.CreateSubKey(@"SOFTWARE\\Oculus VR, LLC\\Oculus\\Libraries"))
                    {
                        foreach (var valueName in subKey.GetSubKeyNames())
                        {
                            using (var library = subKey.OpenSubKey(valueName))
                            {
                                // Each subkey name becomes the map key, and that subkey's Path
                                // value seeds the model.
                                Libraries[valueName] = new LibraryModel(library);
                            }
                        }
                    }
                }

                // Add the fake CORE_DATA library that is only supposed to exist in memory
                Libraries["CORE_DATA"] = new LibraryModel(Path.Combine(Constants.Paths.InstallDirectory, "CoreData"));
                Lumberjack.Log(Lumberjack.Severity.Debug, $"App libraries for this user: [{string.Join(", ", Libraries.Keys)}]");
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception in ReloadLibraries():{Environment.NewLine}{e}");
            }

            return Libraries;
        }

        public static string AddLibrary(LibraryModel libraryModel)
        {
            string key;
            do
            {
                // Regenerates if the new GUID already names a loaded library. The D format gives
                // the hyphenated 36-character form.
                key = Guid.NewGuid().ToString("D");
            } while (Libraries.ContainsKey(key));

            // The key is returned even if UpdateLibrary's registry write fails, because that
            // failure is only logged.
            UpdateLibrary(key, libraryModel);

            return key;
        }

        public static void UpdateLibrary(string key, LibraryModel libraryModel)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    using (var subKey = baseKey.CreateSubKey(@"SOFTWARE\\Oculus VR, LLC\\Oculus\\Libraries"))
                    {
                        // CreateSubKey also opens an existing library key, so this call both adds
                        // a library and overwrites the stored Path of an existing one.
                        using (var oculusLibraryKey = subKey.CreateSubKey(key))
                        {
                            libraryModel.SerialiseTo(oculusLibraryKey);
                        }
                    }
                }
                ReloadLibraries();
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception in UpdateLibrary():{Environment.NewLine}{e}");
            }
        }

        public static void SetDefaultLibrary(string library)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    using (var subKey = baseKey.CreateSubKey(@"SOFTWARE\\Oculus VR, LLC\\Oculus\\Libraries"))
                    {
                        // Stored as a value on the Libraries key itself rather than as a subkey,
                        // so ReloadLibraries, which lists only subkeys, does not treat it as a
                        // library.
                        subKey.SetValue("DefaultLibrary", library, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception setting default library:{Environment.NewLine}{e}");
            }
        }

        public static void DeleteLibrary(string guid)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    // DeleteSubKeyTree throws when the key is absent. That case lands in the
                    // catch, is logged at Debug, and the reload below is skipped.
                    baseKey.DeleteSubKeyTree(@"SOFTWARE\\Oculus VR, LLC\\Oculus\\Libraries\" + guid);
                }
                ReloadLibraries();
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Exception deleting library {guid}.  This is probably harmless.{Environment.NewLine}{e}");
            }
        }
    }
}
