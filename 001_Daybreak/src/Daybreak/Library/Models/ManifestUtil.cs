/*
 * Serialises and parses manifests with Json.NET. The untyped entry point parses twice: first as a
 * bare Manifest to read manifestVersion, then again as ZipManifest or ChunkedManifest. The
 * file-based overloads read through Io with an optional transaction and wrap any failure,
 * including a missing file or bad JSON, in InvalidManifestException with the path in its message.
 * Mini serialisation keeps only .exe entries in the files object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Daybreak.Core;
using Microsoft.Win32;

namespace Daybreak.Library.Models
{
    public class ManifestException : Exception
    {
        public ManifestException(string message) : base(message)
        {

        }
        public ManifestException(string message, Exception ex) : base(message, ex)
        {

        }
    }
    /// <summary>
    /// Deriving from ManifestException means that catching ManifestException also catches the read
    /// and parse failures from the file overloads.
    /// </summary>
    public class InvalidManifestException : ManifestException
    {
        public InvalidManifestException(string message) : base(message)
        {
        }

        public InvalidManifestException(string message, Exception ex) : base(message, ex)
        {
        }
    }

    public static class ManifestUtil
    {
        // This does not roundtrip! It loses path information for know properties
        public static string Serialise(Manifest value)
        {
            return SerialiseWithExtra(value, null);
        }

        public static string SerialiseWithExtra(Manifest value, IDictionary<string, object> extra)
        {
            // FromObject honours the same Json attributes and converters as deserialisation, so
            // the output uses the JSON property names and the segment array form.
            var jobj = JObject.FromObject(value);
            // Extra keys are added at the top level. JObject.Add throws if the key already exists,
            // for example when extra contains files.
            if (extra != null)
                foreach (var kvp in extra)
                    jobj.Add(kvp.Key, JToken.FromObject(kvp.Value));

            return jobj.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Names are lower-cased and tested with EndsWith against this list, so it decides which
        /// files survive in a mini manifest.
        /// </summary>
        private static readonly List<string> MiniManifestWhitelistedExtensions = new List<string> { ".exe" };

        public static string SerialiseMini(Manifest value)
        {
            return SerialiseMiniWithExtra(value, null);
        }
        public static string SerialiseMiniWithExtra(Manifest value, IDictionary<string, object> extra)
        {
            // We go through the common manifest because we want to strip unnecessary files out of the list
            var jobj = JObject.FromObject(value);
            // Only an object-valued files key is filtered; a manifest without one passes through
            // unchanged apart from the extra keys.
            var files = jobj["files"];
            if (files?.Type == JTokenType.Object)
            {
                List<JProperty> toRemove = new List<JProperty>();
                // We can't remove while we iterate, because then props after the one that was removed get byte ranges
                // shifted down. So do what we do for filehandles and wait until our wrap up.
                foreach (JProperty prop in jobj["files"].Children()
                    .Where(child => child.Type == JTokenType.Property))
                {
                    foreach (var ext in MiniManifestWhitelistedExtensions)
                    {
                        // A property is queued once for every extension it fails to match. With
                        // the single .exe entry, bin\game.exe stays and data.pak is removed.
                        if (!prop.Name.ToLower().EndsWith(ext))
                        {
                            toRemove.Add(prop);
                        }
                    }
                }

                foreach (var prop in toRemove)
                {
                    prop.Remove();
                }
            }

            if (extra != null)
            {
                foreach (var kvp in extra)
                {
                    jobj.Add(kvp.Key, JToken.FromObject(kvp.Value));
                }
            }

            return jobj.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Every Deserialise call uses these settings.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented
        };

        // These are really method overloads of Deserialise<T>, except C# gets dumb
        // when you have <T> and <T> where(Manifest)
        public static T Deserialise<T>(string text) where T : Manifest
        {
            // JSON.NET likes to wrap exceptions in invocation
            // exceptions, and it hates reading lines and that's fair
            try
            {
                return JsonConvert.DeserializeObject<T>(text, Settings);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Callers see the inner exception's type, such as the JsonException thrown from
                // ChunkedManifest's OnDeserialized.
                throw e.InnerException;
            }
        }

        public static CommonManifest Deserialise(string text)
        {
            var parsed = Deserialise<Manifest>(text);
            // Text that parses to null, such as the JSON literal null, returns null instead of
            // throwing.
            if (parsed == null)
                return null;
            // Any ManifestKind other than Zip or Chunked throws NotImplementedException, which the
            // file overload wraps in InvalidManifestException.
            switch (parsed.ManifestVersion)
            {
                case ManifestKind.Zip:
                    return Deserialise<ZipManifest>(text);
                case ManifestKind.Chunked:
                    return Deserialise<ChunkedManifest>(text);
                default:
                    throw new NotImplementedException(string.Format("Unsupported manifest version {0}!",
                        parsed.ManifestVersion));
            }
        }

        public static CommonManifest Deserialise(nint? transaction, string manifestPath)
        {
            try
            {
                // The file read and both parse passes run inside the try, so I/O errors and schema
                // errors both come out as InvalidManifestException with the original exception as
                // InnerException.
                return Deserialise(Io.ReadFile(transaction, manifestPath));
            }
            catch (Exception e)
            {
                throw new InvalidManifestException("Unable to read manifest '" + manifestPath + "'.", e);
            }
        }

        /// <summary>
        /// The typed read skips the version check, so it returns a T whatever the file's
        /// manifestVersion says, as long as the fields fit that type.
        /// </summary>
        public static T Deserialise<T>(nint? transaction, string manifestPath) where T : CommonManifest
        {
            try
            {
                return Deserialise<T>(Io.ReadFile(transaction, manifestPath));
            }
            catch (Exception e)
            {
                throw new InvalidManifestException("Unable to read manifest '" + manifestPath + "'.", e);
            }
        }
    }
}
