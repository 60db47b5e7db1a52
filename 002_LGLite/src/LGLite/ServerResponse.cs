/*
 * JSON reply to the last upload chunk; deserialization throws if either field is missing.
 */
using Newtonsoft.Json;

namespace LGLite
{
public class ServerResponse {
  [JsonProperty("checksum", Required = Required.Always)]
  public string Checksum { get; set; }

  [JsonProperty("message", Required = Required.Always)]
  public string Message { get; set; }
}
}
