/*
 * Holds one span as a low and high number, saved to JSON under "low" and "high".
 */
using Newtonsoft.Json;

namespace ShackAssistant.Forms
{
    internal sealed class BandMapRange
    {
        [JsonProperty("low")]
        public double Low { get; set; }

        [JsonProperty("high")]
        public double High { get; set; }

        /// <summary>
        /// Lets Newtonsoft.Json create an instance before filling it.
        /// </summary>
        public BandMapRange() { }

        public BandMapRange(double low, double high)
        {
            Low = low;
            High = high;
        }
    }
}
