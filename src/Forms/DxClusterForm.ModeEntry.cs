/*
 * Builds a normalized host:port key for cluster lookups and declares nested types that pair a mode
 * name with its list of low/high ranges.
 */
using System.Net.Sockets;
using System.Text.Json;
using ShackAssistant.Helpers;
using Timer = System.Windows.Forms.Timer;

namespace ShackAssistant.Forms
{
    public sealed partial class DxClusterForm : Form
    {
        /// <summary>
        /// Trims and lowercases only the host, so " Node ", 23 and "node", 23 both give "node:23".
        /// </summary>
        internal static string ClusterKey(string host, int port) =>
            $"{host.Trim().ToLowerInvariant()}:{port}";

        #region Subnodes

        private sealed class ModeEntry
        {
            public string Name { get; set; } = "";
            public List<ModeRange> Ranges { get; set; } = new();
        }

        private sealed class ModeRange
        {
            public double Low { get; set; }
            public double High { get; set; }
        }

        #endregion
    }
}
