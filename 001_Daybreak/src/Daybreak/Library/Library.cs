/*
 * Represents one install location on disk and turns package canonical names into paths under it.
 * Manifests live as <name>.json in Manifests, staged manifests in Staging, and package contents
 * under Support or Software. Lookups take an optional transaction handle and pass it unchanged to
 * Io and ManifestUtil. A package counts as installed when its manifest file exists, and
 * GetInstalledPackage then parses that file, throwing PackageNotFoundException when it is missing.
 */
using System;
using System.IO;
using Daybreak.Core;
using Daybreak.Library.Models;

namespace Daybreak.Library
{
    public class Library
    {
        public readonly string BaseDirectory;
        /// <summary>
        /// True only when built from a LibraryModel; the string constructor sets it to false.
        /// </summary>
        public bool IsAppLibrary { get; private set; }

        /// <summary>
        /// These directory properties are recomputed from BaseDirectory on every access, and
        /// nothing here creates the directories.
        /// </summary>
        public string TempDirectory => Path.Combine(BaseDirectory, "tmp");

        public string HotSwapDirectory => Path.Combine(BaseDirectory, "swap");

        public string RedistDirectory
        {
            get
            {
                return Path.Combine(BaseDirectory, "Redistributables");
            }
        }

        public string StagingDirectory => Path.Combine(BaseDirectory, "Staging");

        public string ManifestDirectory => Path.Combine(BaseDirectory, "Manifests");

        public Library(LibraryModel libraryModel)
        {
            IsAppLibrary = true;
            BaseDirectory = libraryModel.Path;
        }

        public Library(string oculusInstallDirectory)
        {
            IsAppLibrary = false;
            BaseDirectory = oculusInstallDirectory;
        }

        public string InstallPathForPackageManifest(string canonicalName)
        {
            return Path.Combine(ManifestDirectory, canonicalName + ".json");
        }

        public string StagedPathForPackageManifest(string canonicalName)
        {
            return Path.Combine(StagingDirectory, canonicalName + ".json");
        }
        /// <summary>
        /// Appends to the full manifest path, so canonical name foo gives
        /// &lt;BaseDirectory&gt;\Manifests\foo.json.mini.
        /// </summary>
        public string InstallPathForPackageMiniManifest(string canonicalName)
        {
            return InstallPathForPackageManifest(canonicalName) + ".mini";
        }

        /// <summary>
        /// CoreApp packages go under Support and every other kind under Software. AssetBundle adds
        /// a StoreAssets level; for other kinds Path.Combine skips the empty segment. An
        /// AssetBundle named foo therefore lands in &lt;BaseDirectory&gt;\Software\StoreAssets\foo.
        /// </summary>
        public string InstallDirectoryForPackage(CommonManifest manifest)
        {
            var packageType = manifest.PackageType == PackageKind.CoreApp ? "Support" : "Software";
            var assetDir = manifest.PackageType == PackageKind.AssetBundle ? "StoreAssets" : "";
            return Path.Combine(BaseDirectory, packageType, assetDir, manifest.CanonicalName);
        }

        public bool IsPackageInstalled(nint? transaction, string canonicalName)
        {
            var manifestPath = InstallPathForPackageManifest(canonicalName);

            return Io.PathIsFile(transaction, manifestPath);
        }

        /// <summary>
        /// The existence check runs first, so a missing package surfaces as
        /// PackageNotFoundException. A file that exists but fails to read or parse surfaces as
        /// InvalidManifestException from ManifestUtil.
        /// </summary>
        public T GetInstalledPackage<T>(nint? transaction, string packageName) where T : CommonManifest
        {
            if (!IsPackageInstalled(transaction, packageName))
                throw new PackageNotFoundException("Package " + packageName + " isn't even installed!");

            var manifestPath = InstallPathForPackageManifest(packageName);

            return ManifestUtil.Deserialise<T>(transaction, manifestPath);
        }

        /// <summary>
        /// The untyped form lets ManifestUtil choose ZipManifest or ChunkedManifest from the file's
        /// manifestVersion.
        /// </summary>
        public CommonManifest GetInstalledPackage(nint? transaction, string packageName)
        {
            if (!IsPackageInstalled(transaction, packageName))
                throw new PackageNotFoundException("Package " + packageName + " isn't even installed!");

            var manifestPath = InstallPathForPackageManifest(packageName);

            return ManifestUtil.Deserialise(transaction, manifestPath);
        }

        /// <summary>
        /// Staged manifests are always read as ChunkedManifest. A file that does not fit that shape
        /// throws InvalidManifestException.
        /// </summary>
        public ChunkedManifest GetStagedPackage(nint? transaction, string packageName)
        {
            var manifestPath = StagedPathForPackageManifest(packageName);

            if (!Io.PathIsFile(transaction, manifestPath))
                throw new PackageNotFoundException("Package " + packageName + " isn't staged");

            return ManifestUtil.Deserialise<ChunkedManifest>(transaction, manifestPath);
        }
    }
}
