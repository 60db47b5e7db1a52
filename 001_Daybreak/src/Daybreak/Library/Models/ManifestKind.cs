/*
 * Two manifest kinds, Zip and Chunked, marked for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace Daybreak.Library.Models
{
    [DataContract]
    public enum ManifestKind
    {
        Zip = 0,
        Chunked = 1
    }
}
