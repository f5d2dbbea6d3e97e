using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;

namespace ShackAssistant.Forms
{
    internal sealed class BandMapColorEntry
    {
        public BandMapColorEntry() { }

        /// <summary>A built-in entry: its name, one range (low to high MHz; none when both are 0),
        /// two words kept as given, and its colour.</summary>
        public BandMapColorEntry(string name, double low, double high, string worked, string filter, System.Drawing.Color color)
        {
            Name = name;
            Color = color;
            if (low != 0 || high != 0) Ranges.Add(new BandMapRange(low, high));
        }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary>Saved as its hex string under "color".</summary>
        [JsonIgnore]
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Gray;

        [JsonProperty("color")]
        private string ColorHex
        {
            get => ColorTranslator.ToHtml(Color);
            // An unreadable or malformed colour string makes FromHtml throw; the catch falls back
            // to gray instead.
            set { try { Color = ColorTranslator.FromHtml(value); } catch { Color = System.Drawing.Color.Gray; } }
        }

        [JsonProperty("ranges")]
        public List<BandMapRange> Ranges { get; set; } = new();

        [JsonIgnore]
        public System.Drawing.Color ParsedColor => Color;

        public override string ToString() => Name;
    }
}
