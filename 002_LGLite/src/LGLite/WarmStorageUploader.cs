/*
 * Uploads a file over HTTP in chunks of up to 256 MiB, one blocking POST per chunk, with the chunk
 * index and last index in the URL. A CRC32 runs over every chunk read. After the last chunk, the
 * server's reported checksum is compared with the local one, and a mismatch throws.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Daybreak.Core;

namespace LGLite
{
public class WarmStorageUploader {
  
  static string UploadEndpoint = "https://upload.example/machine_perception";
  /// <summary>
  /// 256 * 1024 * 1024 = 268,435,456 bytes; this also sizes the single reused read buffer.
  /// </summary>
  static int ChunkSize = 256 * 1024 * 1024;

  string FileName;
  string Token;

  public WarmStorageUploader(string fileName, string token) {
    FileName = fileName;
    Token = token;
  }

  public void Upload() {
    Int64 fileSize = new System.IO.FileInfo(FileName).Length;

    // Highest zero-based chunk index, e.g. a 600 MiB file gives ceil(600 / 256) = 3 chunks, so 2;
    // an empty file gives -1, and the loop never runs.
    int lastChunkNumber = (int)Math.Ceiling(fileSize / (double)ChunkSize) - 1;
    int chunkNumber = 0;
    using (FileStream fs = File.OpenRead(FileName)) {
      int bytesRead;
      byte[] buffer = new byte[ChunkSize];
      Crc32 crc32 = new Crc32();

      while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0) {
        // Construct HTTP client
        HttpClient httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Add("Authorization", "OAuth " + Token);
        httpClient.DefaultRequestHeaders.Add("offset", "0");
        httpClient.DefaultRequestHeaders.Add("X-Entity-Length", bytesRead.ToString());
        httpClient.DefaultRequestHeaders.Add("X-Entity-Name", Path.GetFileNameWithoutExtension(FileName));
        // Substring(1) drops the dot from the extension, so the file name must have an extension
        // or Substring throws.
        httpClient.DefaultRequestHeaders.Add("X-Entity-Type", Path.GetExtension(FileName).Substring(1));
        ByteArrayContent chunkBuffer = new ByteArrayContent(buffer, 0, bytesRead);

        // Log timestamp & request
        Lumberjack.Log(Lumberjack.Severity.Info, $"Uploading chunk {chunkNumber + 1} of {lastChunkNumber + 1}");
        // The URL carries the current and last chunk indexes and the file name, e.g. /0/2/name.zip
        // for the first of three chunks.
        string requestUrl = $"{UploadEndpoint}/{chunkNumber}/{lastChunkNumber}/{Path.GetFileName(FileName)}";
        Task<HttpResponseMessage> postResult = httpClient.PostAsync(requestUrl, chunkBuffer);
        // Blocks until each POST and its body complete, so chunks go up strictly in order.
        postResult.Wait();
        HttpResponseMessage responseMessage = postResult.Result;
        Task<string> readAsStringResult = responseMessage.Content.ReadAsStringAsync();
        readAsStringResult.Wait();

        Lumberjack.Log(Lumberjack.Severity.Info, $"Upload response: {responseMessage.StatusCode}, {readAsStringResult.Result}");

        // The CRC accumulates across all chunks, so its result at the last chunk covers the whole
        // file.
        crc32.Compute(buffer, 0, bytesRead);
        if (chunkNumber == lastChunkNumber) {
          string localChecksum = Crc32.ToHex(crc32.Result());
          // Only the last response is parsed; earlier responses are only logged.
          ServerResponse serverResponse = JsonConvert.DeserializeObject<ServerResponse>(readAsStringResult.Result);

          if (serverResponse.Checksum != localChecksum) {
            throw new Exception($"Server checksum: {serverResponse.Checksum}, local checksum: {localChecksum}");
          }
        } else {
          // The index advances only after non-final chunks.
          chunkNumber++;
        }
      }
    }
  }
}
}
