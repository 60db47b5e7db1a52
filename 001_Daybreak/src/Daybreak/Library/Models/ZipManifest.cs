/*
 * Manifest whose files object maps each relative path directly to its hash string, so FileNames
 * and FileHashes are both views of Files. After deserialisation, the paths are converted to
 * backslash form.
 */
using System.Collections.Generic;

namespace Daybreak.Library.Models
{
    public class ZipManifest : CommonManifest
    {
        public ZipManifest()
        {
            ManifestVersion = ManifestKind.Zip;
        }

        [Newtonsoft.Json.JsonProperty("files", Required = Newtonsoft.Json.Required.Always)]
        public Dictionary<string, string> Files { get; set; }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext ctx)
        {
            Files = GetLongPathSafeDictionary(Files);
        }

        public override IEnumerable<string> FileNames => Files.Keys;

        /// <summary>
        /// Returns the live Files dictionary, so any change a caller makes through FileHashes also
        /// changes Files.
        /// </summary>
        public override Dictionary<string, string> FileHashes => Files;
    }
}
