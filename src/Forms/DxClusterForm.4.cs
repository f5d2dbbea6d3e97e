using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ShackAssistant.Forms
{
    public sealed partial class DxClusterForm : Form
    {
        // ── Networking state ───────────────────────────────────────────────
        internal enum NetRole { Free, Master, Slave }
    }

    internal sealed class GhostFreeTabControl : TabControl
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The composited style has Windows double-buffer the whole control with its
                // children, so switching tabs doesn't flicker.
                cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return cp;
            }
        }
    }

    internal sealed class BandMapColorEntry
    {
        /// <summary>
        /// Derived from Color, so only the hex string is saved.
        /// </summary>
        [JsonIgnore]
        public System.Drawing.Color ParsedColor
        {
            get
            {
                // A malformed saved colour string makes FromHtml throw; falling back to gray keeps
                // the band map drawing.
                try { return System.Drawing.ColorTranslator.FromHtml(Color); }
                catch { return System.Drawing.Color.Gray; }
            }
        }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("color")]
        public string Color { get; set; } = "#808080";

        [JsonProperty("ranges")]
        public List<BandMapRange> Ranges { get; set; } = new List<BandMapRange>();
    }

    internal sealed class BandMapRange
    {
        [JsonProperty("low")]
        public double Low { get; set; }

        [JsonProperty("high")]
        public double High { get; set; }

        /// <summary>
        /// Json.NET uses this constructor when loading saved ranges.
        /// </summary>
        public BandMapRange()
        {
        }

        public BandMapRange(double low, double high)
        {
            Low  = low;
            High = high;
        }
    }
}
