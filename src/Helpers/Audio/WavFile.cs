using System;
using System.IO;

namespace ShackAssistant.Helpers.Audio
{
    internal static class WavFile
    {
        /// <summary>Writes 16 bit mono PCM.</summary>
        public static void Write(string path, float[] samples, int sampleRate)
        {
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);
            // The data size is samples × 2 bytes, and the RIFF size adds 36 header bytes, so 1000
            // samples give 2036.
            int dataSize = samples.Length * 2;
            bw.Write("RIFF".ToCharArray()); bw.Write(36 + dataSize);
            bw.Write("WAVE".ToCharArray());
            bw.Write("fmt ".ToCharArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            // Byte rate is the sample rate × 2 and block align is 2, for one 16-bit channel.
            bw.Write(sampleRate); bw.Write(sampleRate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data".ToCharArray()); bw.Write(dataSize);
            // Samples are scaled by 32767 and clamped, so input beyond ±1 saturates instead of
            // wrapping around.
            foreach (var s in samples) bw.Write((short)Math.Clamp((int)Math.Round(s * 32767), short.MinValue, short.MaxValue));
        }
    }
}
