/*
 * Writes and reads WAV audio as float samples of roughly -1 to 1, and converts between sample
 * rates. Write produces a complete 16-bit mono PCM file in one call. Writer streams samples to
 * disk and patches the header's two size fields when disposed, so its file is only complete after
 * Dispose. Read walks the RIFF chunks, needs the fmt chunk before the data chunk, and mixes every
 * channel down to one. Resample changes the rate by linear interpolation.
 */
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
            // Each sample becomes one 16-bit value, so it takes two bytes. The 36 in the RIFF size
            // is the rest of the 44-byte header after its first 8 bytes: 4 for WAVE, 24 for the
            // fmt chunk and 8 for the data chunk header.
            int dataSize = samples.Length * 2;
            // The tags go out through BinaryWriter's default UTF-8 encoding, where these ASCII
            // characters take one byte each.
            bw.Write("RIFF".ToCharArray()); bw.Write(36 + dataSize);
            bw.Write("WAVE".ToCharArray());
            // The fmt chunk body is 16 bytes: format tag 1 (PCM), one channel, then rate, byte
            // rate (rate × 2), block align 2 and 16 bits.
            bw.Write("fmt ".ToCharArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            bw.Write(sampleRate); bw.Write(sampleRate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data".ToCharArray()); bw.Write(dataSize);
            // Samples are scaled by 32767, rounded and clamped. 0.5f gives 16383.5, which rounds
            // to even 16384; 1.2f gives 39320, clamped to 32767; -1f gives -32767.
            foreach (var s in samples) bw.Write((short)Math.Clamp((int)Math.Round(s * 32767), short.MinValue, short.MaxValue));
        }

        /// <summary>Writes 16 bit mono PCM as it comes; the header's sizes are filled in on Dispose.</summary>
        public sealed class Writer : IDisposable
        {
            private readonly FileStream _fs;
            private readonly BinaryWriter _bw;
            private readonly int _rate;
            private long _samples;

            public Writer(string path, int sampleRate)
            {
                Path = path;
                _rate = sampleRate;
                _fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                _bw = new BinaryWriter(_fs);
                // The size fields hold 36 and 0 until Dispose overwrites them, so a Writer that is
                // never disposed leaves a header claiming no audio.
                _bw.Write("RIFF".ToCharArray()); _bw.Write(36);
                _bw.Write("WAVE".ToCharArray());
                _bw.Write("fmt ".ToCharArray()); _bw.Write(16); _bw.Write((short)1); _bw.Write((short)1);
                _bw.Write(sampleRate); _bw.Write(sampleRate * 2); _bw.Write((short)2); _bw.Write((short)16);
                _bw.Write("data".ToCharArray()); _bw.Write(0);
            }

            public string Path { get; }
            /// <summary>
            /// For example, 96000 appended samples at 48000 Hz give 2.0.
            /// </summary>
            public double Seconds => (double)_samples / _rate;

            public void Append(float[] samples)
            {
                foreach (var s in samples) _bw.Write((short)Math.Clamp((int)Math.Round(s * 32767), short.MinValue, short.MaxValue));
                // _samples counts every sample written so far, which Dispose needs to compute both
                // sizes.
                _samples += samples.Length;
            }

            public void Dispose()
            {
                // Flush pushes the buffered samples into the stream before the position moves back
                // into the header.
                _bw.Flush();
                // Offset 4 is the RIFF size and offset 40 the data size in the 44-byte header the
                // constructor wrote. For example, 1000 samples give 2036 and 2000.
                _fs.Seek(4, SeekOrigin.Begin); _bw.Write((int)(36 + _samples * 2));
                _fs.Seek(40, SeekOrigin.Begin); _bw.Write((int)(_samples * 2));
                // Disposing the BinaryWriter also closes the FileStream beneath it.
                _bw.Dispose();
            }
        }

        /// <summary>Reads PCM (8, 16, 24 or 32 bit) or 32-bit float WAV, its channels averaged to mono.</summary>
        public static (float[] Mono, int Rate) Read(string path)
        {
            using var br = new BinaryReader(File.OpenRead(path));
            if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
            // The RIFF size is skipped; the chunk walk relies on the real stream length instead.
            br.ReadInt32();
            if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
            int format = 0, channels = 0, rate = 0, bits = 0;
            // Each pass needs 8 bytes for a chunk id and size. Chunks other than fmt and data are
            // jumped over through next.
            while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
            {
                string id = new string(br.ReadChars(4));
                int size = br.ReadInt32();
                // RIFF pads odd-sized chunks to an even length, so a 25-byte chunk advances 26
                // bytes.
                long next = br.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    // After format, channels and rate, the byte rate and block align are read and
                    // thrown away.
                    format = br.ReadInt16(); channels = br.ReadInt16(); rate = br.ReadInt32();
                    // ReadInt16 sign-extends, so the extensible tag 0xFFFE arrives as -2, which is
                    // why the test below compares against it cast to short.
                    br.ReadInt32(); br.ReadInt16(); bits = br.ReadInt16();
                    // WAVE_FORMAT_EXTENSIBLE names its real format in the first two bytes of the sub-format
                    if (format == unchecked((short)0xFFFE) && size >= 26) { br.ReadInt16(); br.ReadInt16(); br.ReadInt32(); format = br.ReadInt16(); }
                }
                else if (id == "data")
                {
                    // An fmt chunk must come before data, or channels and rate are still 0. Only
                    // PCM (1) and IEEE float (3) pass.
                    if (channels <= 0 || rate <= 0 || (format != 1 && format != 3)) throw new InvalidDataException("Unsupported WAV format.");
                    // Frames come from the smaller of the declared size and the bytes left, so a
                    // truncated file yields what is there. For example, 16-bit stereo with 4000
                    // bytes gives 4000 / (2 × 2) = 1000 frames.
                    int bytes = bits / 8, frames = (int)(Math.Min(size, br.BaseStream.Length - br.BaseStream.Position) / (bytes * channels));
                    var mono = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        double sum = 0;
                        // Float data is read as 32-bit singles whatever bits says. 8-bit PCM is
                        // unsigned around 128. 24-bit joins the two low bytes with a sign-extended
                        // high byte and divides by 2^23. Any other width is read as 32-bit.
                        for (int c = 0; c < channels; c++)
                            sum += format == 3 ? br.ReadSingle() : bytes switch
                            {
                                1 => (br.ReadByte() - 128) / 128.0,
                                2 => br.ReadInt16() / 32768.0,
                                3 => (br.ReadUInt16() | (sbyte)br.ReadByte() << 16) / 8388608.0,
                                _ => br.ReadInt32() / 2147483648.0,
                            };
                        // Channels are averaged, so a stereo frame of 1.0 and 0.0 gives 0.5.
                        mono[i] = (float)(sum / channels);
                    }
                    // Only the first data chunk is read.
                    return (mono, rate);
                }
                br.BaseStream.Position = next;
            }
            // Reached when the chunks run out without a data chunk.
            throw new InvalidDataException("The WAV file has no audio.");
        }

        /// <summary>Linear-interpolation resampling from one rate to another.</summary>
        public static float[] Resample(float[] samples, int fromRate, int toRate)
        {
            // The input array itself is returned when there is nothing to convert.
            if (fromRate == toRate || samples.Length == 0) return samples;
            // The long product keeps length × rate from overflowing int. For example, 48000
            // samples from 48000 to 16000 Hz give 16000.
            int n = (int)((long)samples.Length * toRate / fromRate);
            var o = new float[n];
            // step is how far to move in the input for each output sample. 48000 to 16000 Hz gives
            // 3, so o[i] is exactly samples[3i] with no blending.
            double step = (double)fromRate / toRate;
            for (int i = 0; i < n; i++)
            {
                double at = i * step;
                int k = (int)at;
                // Both reads are clamped to the last index, so the tail of an upsampled signal
                // repeats the final sample instead of reading past the end.
                float a = samples[Math.Min(k, samples.Length - 1)], b = samples[Math.Min(k + 1, samples.Length - 1)];
                o[i] = (float)(a + (b - a) * (at - k));
            }
            return o;
        }
    }
}
