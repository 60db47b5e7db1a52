/*
 * Lists the kinds of package the library handles and fixes the upper-case string each kind uses
 * when serialized, so the text on the wire differs from the member names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;

namespace Daybreak.Library.Models
{
    [DataContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PackageKind
    {
        [EnumMember(Value = "APP")]
        App,
        /// <summary>
        /// AppDlc is written and read as "DLC", not under its member name.
        /// </summary>
        [EnumMember(Value = "DLC")]
        AppDlc,
        [EnumMember(Value = "ASSET_BUNDLE")]
        AssetBundle,
        [EnumMember(Value = "CORE_APP")]
        CoreApp,
        [EnumMember(Value = "ASSET_FILE")]
        AssetFile,
    }
}
