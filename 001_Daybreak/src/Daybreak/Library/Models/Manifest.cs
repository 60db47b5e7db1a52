/*
 * Base for all manifests. It carries only manifestVersion, which ManifestUtil reads first to
 * choose the concrete manifest type, plus a helper that rewrites file-path keys to backslash form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;

namespace Daybreak.Library.Models
{
    public class Manifest
    {
        /// <summary>
        /// DefaultValueHandling.Populate makes an absent manifestVersion deserialise as Zip.
        /// </summary>
        [DefaultValue(ManifestKind.Zip)]
        [JsonProperty("manifestVersion", DefaultValueHandling = DefaultValueHandling.Populate)]
        public ManifestKind ManifestVersion { get; set; }

        // Converts paths to windows style paths
        protected static Dictionary<string, T> GetLongPathSafeDictionary<T>(Dictionary<string, T> dictionary, string baseDir = null)
        {
            // Builds a new dictionary and leaves the input unchanged. When keys collide after
            // conversion, such as a/b and a\b, the later entry wins. The baseDir prefix test is
            // applied to the converted key.
            Dictionary<string, T> toReturn = new Dictionary<string, T>();
            foreach (var kvp in dictionary)
            {
                string key = kvp.Key.Replace("/", "\\");
                if (baseDir != null && !key.StartsWith(baseDir))
                {
                    key = baseDir + "\\" + key;
                }
                toReturn[key] = dictionary[kvp.Key];
            }

            return toReturn;
        }

    }
}
