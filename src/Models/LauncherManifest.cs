/*
 * Shape of the launcher's own update manifest as JSON. Keys missing from the JSON keep their
 * initial values, such as version 1.0.0.
 */
using Newtonsoft.Json;

namespace EvviMex.Models
{
    public class LauncherManifest
    {
        [JsonProperty("version")]      public string Version      { get; set; } = "1.0.0";
        [JsonProperty("download_url")] public string DownloadUrl  { get; set; } = "";
        [JsonProperty("size")]         public long   Size         { get; set; }
        [JsonProperty("release_notes")]public string? ReleaseNotes{ get; set; }
    }
}
