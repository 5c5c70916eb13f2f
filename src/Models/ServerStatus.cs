/*
 * Shapes of the status, news and rates JSON responses, each filled by its own fetch method in
 * UpdaterService.
 */
using Newtonsoft.Json;

namespace EvviMex.Models
{
    public class ServerStatus
    {
        [JsonProperty("online")]
        public bool Online { get; set; }

        [JsonProperty("players")]
        public int Players { get; set; }
    }

    public class NewsItem
    {
        [JsonProperty("title")]   public string Title   { get; set; } = "";
        [JsonProperty("date")]    public string Date    { get; set; } = "";
        [JsonProperty("excerpt")] public string Excerpt { get; set; } = "";
        [JsonProperty("url")]     public string Url     { get; set; } = "";
    }

    public class ServerRates
    {
        /// <summary>
        /// These defaults hold only when a received rates object omits a key, because
        /// deserialization sets just the properties present in the input. A failed fetch returns
        /// null instead.
        /// </summary>
        [JsonProperty("xp")]    public int Xp    { get; set; } = 5;
        [JsonProperty("sp")]    public int Sp    { get; set; } = 5;
        [JsonProperty("adena")] public int Adena { get; set; } = 2;
        [JsonProperty("drop")]  public int Drop  { get; set; } = 5;
    }
}
