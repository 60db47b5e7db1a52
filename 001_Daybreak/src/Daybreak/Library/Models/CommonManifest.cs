/*
 * Abstract base for installable package manifests, holding the JSON fields every package shares:
 * type, canonical name, launch settings, version and redistributables. Subclasses decide how files
 * are stored. They must expose those files as FileNames and as a path-to-hash map, both excluded
 * from serialisation, and ExeFiles is derived from FileNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Daybreak.Library.Models
{
    public abstract class CommonManifest : Manifest
    {
        [JsonIgnore]
        public abstract IEnumerable<string> FileNames { get; }

        [JsonIgnore]
        public abstract Dictionary<string, string> FileHashes { get; }

        /// <summary>
        /// packageType and canonicalName are both Required.Always, so JSON that omits either one or
        /// sets it to null fails to deserialise.
        /// </summary>
        [JsonProperty("packageType", Required = Required.Always)]
        public PackageKind PackageType { get; set; }

        [JsonProperty("isCore")]
        public bool IsCoreDeprecated { get; set; }

        [JsonProperty("appId")]
        public string AppId { get; set; }

        [JsonProperty("canonicalName", Required = Required.Always)]
        public string CanonicalName { get; set; }

        [JsonProperty("launchFile")]
        public string LaunchFile { get; set; }

        [JsonProperty("launchParameters")]
        public string LaunchParameters { get; set; }

        [JsonProperty("launchFile2D")]
        public string LaunchFile2D { get; set; }

        [JsonProperty("launchParameters2D")]
        public string LaunchParameters2D { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("versionCode")]
        public int VersionCode { get; set; }

        [JsonProperty("redistributables")]
        public string[] RedistributableIds { get; set; }

        [JsonProperty("firewallExceptionsRequired")]
        public bool FirewallExceptionsRequired { get; set; }
        /// <summary>
        /// Stays false when thirdParty is absent from the JSON.
        /// </summary>
        [JsonProperty("thirdParty")]
        public bool IsThirdParty { get; set; } = false;

        [JsonIgnore]
        public IEnumerable<string> ExeFiles
        {
            get
            {
                // Case is ignored through ToLower, so Bin\Game.EXE matches. The query re-runs over
                // FileNames on each enumeration.
                return FileNames.Where(file => file.ToLower().EndsWith(".exe"));
            }
        }
    }
}
