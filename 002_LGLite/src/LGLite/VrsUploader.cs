/*
 * Uploads a recording file together with its sibling metadata files. The metadata is packed into a
 * ZIP next to the recording. Then the recording, and the ZIP if anything was packed, are each sent
 * through WarmStorageUploader with the same token. Upload drives this by calling CreateZip first,
 * which adds to the shared Files list that Upload then walks.
 */
using Daybreak.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace LGLite
{
    public class VrsUploader
    {
        // .meta file extensions
        static readonly string[] MetaFileExtensions = new string[] { ".json", ".map", "_camera_0.png", "_camera_1.png", "_camera_2.png", "_camera_3.png", "_camera_4.png" };

        public string Guid { get; private set; }

        private string WarmStorageUploadToken;
        private string BaseDirectory;
        private List<string> Files;

        public VrsUploader(string filePath, string warmStorageUploadToken)
        {
            WarmStorageUploadToken = warmStorageUploadToken;
            BaseDirectory = Path.GetDirectoryName(filePath);
            // For "/data/abc.vrs" this gives Guid "abc" and BaseDirectory "/data", so CreateZip
            // looks for "/data/abc.json", "/data/abc_camera_0.png" and so on.
            this.Guid = Path.GetFileNameWithoutExtension(filePath);
            Files = new List<string>() { filePath };
        }

        public void CreateZip()
        {
            int count = 0;
            string zip = Path.Combine(BaseDirectory, Guid + ".zip");
            Lumberjack.Log(Lumberjack.Severity.Info, "Creating ZIP: " + zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                foreach (string ext in MetaFileExtensions)
                {
                    string filePath = Path.Combine(BaseDirectory, Guid + ext);
                    if (File.Exists(filePath))
                    {
                        archive.CreateEntryFromFile(filePath, Guid + ext);
                        count++;
                    }
                    else
                    {
                        Lumberjack.Log(Lumberjack.Severity.Warning, "File missing: " + filePath);
                    }
                }
            }

            // The archive file is left on disk even with no entries, but only a non-empty one is
            // queued for upload, after the original file.
            if (count > 0)
            {
                Files.Add(zip);
            }
        }

        public void Upload()
        {
            CreateZip();
            foreach (string filePath in Files)
            {
                Lumberjack.Log(Lumberjack.Severity.Info, "Uploading " + filePath);
                WarmStorageUploader uploader = new LGLite.WarmStorageUploader(filePath, WarmStorageUploadToken);
                uploader.Upload();
            }
        }
    }
}
