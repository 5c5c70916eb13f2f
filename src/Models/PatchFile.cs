/*
 * JSON model of the game manifest: a client and a patch version, each with its own list of files.
 * Every entry gives a path relative to the game root, a size, an MD5 hash and an optional download
 * URL.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvviMex.Models
{
    public class FullManifest
    {
        [JsonProperty("client_version")]
        public string ClientVersion { get; set; } = "0.0.0";

        [JsonProperty("patch_version")]
        public string PatchVersion { get; set; } = "0.0.0";

        [JsonProperty("client")]
        public List<PatchFile> Client { get; set; } = new();

        [JsonProperty("patch")]
        public List<PatchFile> Patch { get; set; } = new();
    }
    public class PatchFile
    {
        [JsonProperty("path")]
        public string Path { get; set; } = "";

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("md5")]
        public string Md5 { get; set; } = "";

        /// <summary>
        /// An empty or blank value makes DownloadFileAsync fetch the file from the patch base URL
        /// plus its path.
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; } = "";
    }
}
