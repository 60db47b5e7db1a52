/*
 * Manifest for store asset packs: a ZipManifest with an optional dominantColor field. It also
 * carries static image file names, a suffix and a default version code, all kept as mutable public
 * static fields.
 */
using Daybreak.Core;
using Newtonsoft.Json;

namespace Daybreak.Library.Models
{
    public class AssetPackManifest : ZipManifest
    {
        public static string AssetsSuffix = "_assets";
        public static string OriginalFileName = "original.jpg";
        public static string CoverSquareFilename = "cover_square_image.jpg";
        public static string IconFileName = "icon_image.jpg";
        public static string CoverLandscapeFileName = "cover_landscape_image.jpg";
        public static string SmallLandscapeFileName = "small_landscape_image.jpg";
        public static string CoverLandscapeLargeFileName = "cover_landscape_image_large.png";
        public static string LogoTransparentFileName = "logo_transparent_image.png";

        public static int DefaultVersionCode = 1;
        
        /// <summary>
        /// Read from the JSON key dominantColor; when the key is absent the property stays null.
        /// </summary>
        [JsonProperty("dominantColor")]
        public string DominantColor { get; set; }
    }
}
