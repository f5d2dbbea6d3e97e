using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;

namespace ShackAssistant.Forms
{
    internal sealed class BandMapColorEntry
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("color")]
        public string Color { get; set; } = "#808080";

        [JsonProperty("ranges")]
        public List<BandMapRange> Ranges { get; set; } = new();

        /// <summary>
        /// Derived from Color on each read, so it is never written to JSON.
        /// </summary>
        [JsonIgnore]
        public System.Drawing.Color ParsedColor
        {
            // An unreadable or malformed colour string makes FromHtml throw; the catch falls back
            // to gray instead.
            get { try { return ColorTranslator.FromHtml(Color); } catch { return System.Drawing.Color.Gray; } }
        }
    }
}
