/*
 * Manifest for packages whose files are split into fixed-size segments, each described by a weak
 * hash, a strong hash and a compressed size. Segments are stored in JSON as three-element arrays
 * through ChunkedSegmentConverter. After deserialisation, paths are normalised and each segment's
 * uncompressed size is derived from the file size. DLCs and asset files nest further
 * ChunkedManifests, and FileNames and FileHashes flatten this manifest together with its nested
 * ones, caching their results on first access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Daybreak.Library.Models
{
    public class ChunkedManifest : CommonManifest
    {
        /// <summary>
        /// The empty Dlcs and AssetFiles keep FileNames and FileHashes from reading null when the
        /// JSON omits those keys. Files gets no default because the JSON must supply it.
        /// </summary>
        public ChunkedManifest()
        {
            ManifestVersion = ManifestKind.Chunked;
            Dlcs = new Dictionary<string, ChunkedManifest>();
            AssetFiles = new Dictionary<string, ChunkedManifest>();
        }

        [JsonProperty("parentCanonicalName")]
        public string ParentCanonicalName { get; set; }

        /// <summary>
        /// Required.Always makes a missing or null files key a deserialisation error.
        /// </summary>
        [JsonProperty("files", Required = Required.Always)]
        public Dictionary<string, ChunkedFile> Files { get; set; }

        [JsonProperty("dlcs")]
        public Dictionary<string, ChunkedManifest> Dlcs { get; set; }

        [JsonProperty("assetFiles")]
        public Dictionary<string, ChunkedManifest> AssetFiles { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(ChunkedSegmentConverter))]
        public class ChunkedSegment
        {
            /// <summary>
            /// Maps to array element 0; StrongHash is element 1 and CompressedSize element 2.
            /// UncompressedSize is not stored and is filled in by OnDeserialized.
            /// </summary>
            public UInt64 WeakHash { get; set; }
            public string StrongHash { get; set; }
            public UInt64 CompressedSize { get; set; }

            [JsonIgnore]
            public UInt64 UncompressedSize { get; set; }
        }

        public class ChunkedFile
        {
            [JsonProperty("sha256")]
            public string Sha256 { get; set; }

            [JsonProperty("size")]
            public UInt64 FileSize { get; set; }

            [JsonProperty("segmentSize")]
            public UInt64 SegmentSize { get; set; }

            [JsonProperty("segments")]
            public List<ChunkedSegment> Segments { get; set; }
        }

        public class ChunkedSegmentConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(ChunkedSegment);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;

                // Expects an array with at least three elements, since ElementAt throws on a
                // shorter one. Reuses existingValue when Json.NET supplies one.
                JArray obj = JArray.Load(reader);
                ChunkedSegment segment = existingValue as ChunkedSegment ?? new ChunkedSegment();
                segment.WeakHash = (UInt64) obj.ElementAt(0);
                segment.StrongHash = (string) obj.ElementAt(1);
                segment.CompressedSize = (UInt64) obj.ElementAt(2);
                return segment;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                ChunkedSegment segment = (ChunkedSegment)value;
                // Writes the same order that ReadJson reads, for example [123, "abc", 456].
                serializer.Serialize(writer, new object[] { segment.WeakHash, segment.StrongHash, segment.CompressedSize });
            }
        }


        /// <summary>
        /// Caches the deferred Union query itself. Each enumeration re-runs it against the
        /// dictionaries that were current at first access, and Union drops paths repeated across
        /// the parent, DLCs and asset files.
        /// </summary>
        private IEnumerable<string> _fileNames;
        public override IEnumerable<string> FileNames
        {
            get
            {
                return _fileNames ?? (_fileNames = Files.Keys.Union(Dlcs.Values.SelectMany(dlc => dlc.FileNames))
                                                          .Union(AssetFiles.Values.SelectMany(asset => asset.FileNames)));
            }
        }

        private Dictionary<string, string> _fileHashes;
        public override Dictionary<string, string> FileHashes
        {
            get
            {
                // Entries are concatenated in this order: parent, then DLCs, then asset files.
                // Grouping by path keeps the first entry, so a path present both here and in a DLC
                // takes this manifest's sha256. The dictionary is built once and then reused.
                return _fileHashes ?? (_fileHashes = Files.Union(Dlcs.Values.SelectMany(dlc => dlc.Files))
                                                          .Union(AssetFiles.Values.SelectMany(asset => asset.Files))
                                                          .GroupBy((kvp) => kvp.Key)
                                                          .ToDictionary((group) => group.Key, (group) => group.First().Value.Sha256));
            }
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext ctx)
        {
            // Asset-file packages get every path prefixed with OC_ASSET_FILES unless it already
            // starts with it, so a/b.dat becomes OC_ASSET_FILES\a\b.dat. Other package kinds only
            // have their slashes converted.
            string baseDir = PackageType == PackageKind.AssetFile ? "OC_ASSET_FILES" : null;
            Files = GetLongPathSafeDictionary(Files, baseDir);

            // Fixup the individual segment sizes for all the unique chunks
            foreach (var file in Files.Values)
            {
                // Skipping empty lists matters because Last() throws on an empty list.
                if (file.Segments.Count == 0)
                {
                    continue;
                }

                foreach (var segment in file.Segments)
                {
                    segment.UncompressedSize = file.SegmentSize;
                }

                // The last segment is unlikely to be the same length as the other segments, so patch it up with
                // the real length
                var remainder = file.FileSize % file.SegmentSize;
                // With FileSize 10 and SegmentSize 4, the segments get 4, 4 and 2. With FileSize 8
                // the remainder is 0, so the last segment keeps 4 rather than 0. A SegmentSize of
                // 0 throws DivideByZeroException at the remainder step.
                file.Segments.Last().UncompressedSize = remainder == 0 ? file.SegmentSize : remainder;
            }

            // Runs after the path and size fixups. DLC and asset-file manifests without
            // parentCanonicalName are rejected, and ManifestUtil's file readers rethrow that error
            // wrapped in InvalidManifestException.
            if (PackageType == PackageKind.AppDlc || PackageType == PackageKind.AssetFile)
            {
                if (string.IsNullOrEmpty(ParentCanonicalName))
                {
                    throw new JsonException("DLC package " + CanonicalName + " has no parent!");
                }
            }
        }
    }
}
