/*
 * Turns a picture, a call sign or a text message into 16-bit PCM audio at 48 kHz. Each public
 * encoder first builds a list of tone offsets in hertz, starting with 256 alternating ±300
 * preamble symbols. Frame then appends frames to that list: a sync pattern, a coded and whitened
 * header, and an optional payload with a CRC-16. Msk finally renders the offsets as a
 * phase-continuous sine around 1500 Hz. Pictures are scaled to 320x240 and cut into 300 tiles of
 * 16x16 pixels. Each tile is compressed by KgJpeg, and call-sign frames are interleaved after
 * every tenth block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ShackAssistant.Helpers.Audio.Sstv.KgStv
{
    public static class KgStvEncoder
    {
        /// <summary>
        /// One symbol spans 40 samples, or about 0.833 ms.
        /// </summary>
        private const int Fs = 48000, Sps = 40;   // 1200 symbols/s
        public const int DefaultSc = 10;

        /// <summary>
        /// BlockStarts holds the time in seconds, measured from the start of Samples, at which each
        /// block's frame begins; Seconds is the total length of Samples.
        /// </summary>
        public sealed record Result(short[] Samples, double[] BlockStarts, double Seconds);

        /// <summary>
        /// Block indices in omit run from 0 to 299 and are computed as by * 20 + bx; an omitted
        /// block sends no frame, but its start time is still recorded.
        /// </summary>
        public static Result Encode(Image picture, string call, bool conv, bool fourLevel = false, int sc = DefaultSc, double amplitude = 0.8, IReadOnlySet<int> omit = null)
        {
            using var full = SstvEncoder.Fit(picture, 320, 240);
            byte[] rgb = Rgb(full);

            var bits = new List<double>(400000);

            // ---- preamble + call sign ---------------------------------------
            for (int i = 0; i < 256; i++) bits.Add((i & 1) == 1 ? +300 : -300);

            // Each character becomes eight elements of one bit each, most significant first: 'A'
            // (0x41) gives 0,1,0,0,0,0,0,1. An empty or blank call yields no bits, so no call
            // frames are sent at all.
            byte[] callBits = Encoding.Latin1.GetBytes(call.Trim().ToUpperInvariant())
                .SelectMany(b => Enumerable.Range(0, 8).Select(k => (byte)((b >> 7 - k) & 1))).ToArray();

            void CallFrame()
            { if (callBits.Length > 0) Frame(bits, new KgHeader(0, 6, conv, fourLevel, 0, 0, sc, callBits.Length), callBits); }

            for (int i = 0; i < 6; i++) CallFrame();

            // ---- one 16x16 block per frame ----------------------------------
            var starts = new double[300]; int bi = 0;
            // The loop runs in raster order: 15 rows of 20 tiles cover the 320x240 image exactly.
            for (int by = 0; by < 15; by++) for (int bx = 0; bx < 20; bx++)
            {
                var tile = new byte[16 * 16 * 3];
                for (int r = 0; r < 16; r++)
                    Buffer.BlockCopy(rgb, ((by * 16 + r) * 320 + bx * 16) * 3, tile, r * 48, 48);

                var (jpg, usc) = FitTile(tile, sc);
                // The time comes from the symbol count before this frame, plus the 50 ms lead
                // silence that Msk adds. For example, 1200 symbols give 1.0 + 0.05 = 1.05 s.
                starts[bi] = bits.Count * (double)Sps / Fs + 0.05;
                if (omit == null || !omit.Contains(by * 20 + bx))
                    Frame(bits, new KgHeader(0, 1, conv, fourLevel, bx, by, usc, jpg.Length), jpg);
                // bi counts omitted blocks too, so a call frame follows blocks 10, 20, …, 300
                // whatever was skipped.
                if (++bi % DefaultSc == 0) CallFrame();
            }
            // The closing frames have no payload, and their column and row values (20, 15) lie one
            // past the last block.
            for (int i = 0; i < DefaultSc; i++) Frame(bits, new KgHeader(0, 3, conv, fourLevel, 20, 15, sc, 0), null);
            var s = Msk(bits, amplitude);
            return new(s, starts, s.Length / (double)Fs);
        }

        /// <summary>
        /// An SA text message is sent in Shift JIS. The 12-bit header length limits a
        /// frame to 510 bytes of text; anything longer is cut.
        /// </summary>
        public const int MaxTextBytes = 510;

        /// <summary>
        /// The getter registers the code-page provider on each read and returns code page 932. If
        /// that fails, it falls back to Latin-1.
        /// </summary>
        public static Encoding TextEncoding
        {
            get
            {
                try
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    return Encoding.GetEncoding(932);
                }
                catch
                {
                    return Encoding.Latin1;
                }
            }
        }

        /// <summary>Text as bytes, cut to the 510-byte frame limit on character boundaries.</summary>
        public static byte[] TextBytes(string text)
        {
            var enc = TextEncoding;
            byte[] all = enc.GetBytes(text);
            if (all.Length <= MaxTextBytes) return all;
            var kept = new List<byte>(MaxTextBytes);
            // Truncation walks the text rune by rune, so a multi-byte character is never split. If
            // 509 bytes are kept and the next character needs 2, the result is 509 bytes.
            foreach (var rune in text.EnumerateRunes())
            {
                byte[] b = enc.GetBytes(rune.ToString());
                if (kept.Count + b.Length > MaxTextBytes) break;
                kept.AddRange(b);
            }
            return kept.ToArray();
        }

        /// <summary>The characters the text encoding cannot carry through a round trip;
        /// line breaks and '?' are not counted.</summary>
        public static string Unsendable(string text)
        {
            var enc = TextEncoding;
            var missing = new List<string>();
            foreach (var rune in text.EnumerateRunes())
            {
                string s = rune.ToString();
                if (s is "\r" or "\n" or "?") continue;
                // A character counts as unsendable when decoding its bytes does not give it back.
                // Each such character is listed once, in the order first seen.
                if (enc.GetString(enc.GetBytes(s)) != s && !missing.Contains(s)) missing.Add(s);
            }
            return string.Concat(missing);
        }

        public static short[] EncodeText(string text, bool conv, bool fourLevel = false, double amplitude = 0.8)
        {
            // The body holds one bit per element, most significant bit first. The 510-byte cap
            // gives at most 4080 bits, which is under the 12-bit limit of 4095.
            byte[] body = TextBytes(text).SelectMany(b => Enumerable.Range(0, 8)
                                          .Select(k => (byte)((b >> 7 - k) & 1))).ToArray();
            var bits = new List<double>();
            for (int i = 0; i < 256; i++) bits.Add((i & 1) == 1 ? +300 : -300);
            Frame(bits, new KgHeader(0, 0, conv, fourLevel, 0, 0, DefaultSc, body.Length), body);
            return Msk(bits, amplitude);
        }

        /// <summary>B.S.R Request: blocks the sender asks the other station to resend.</summary>
        public static short[] EncodeBsrRequest(string call, IEnumerable<int> blocks, bool conv, bool fourLevel = false, double amplitude = 0.8)
        {
            var bits = new List<double>();
            for (int i = 0; i < 256; i++) bits.Add((i & 1) == 1 ? +300 : -300);
            byte[] callBits = Encoding.Latin1.GetBytes(call.Trim().ToUpperInvariant())
                .SelectMany(b => Enumerable.Range(0, 8).Select(k => (byte)((b >> 7 - k) & 1))).ToArray();
            void CallFrame()
            { if (callBits.Length > 0) Frame(bits, new KgHeader(0, 6, conv, fourLevel, 0, 0, DefaultSc, callBits.Length), callBits); }
            for (int i = 0; i < 6; i++) CallFrame();
            int n = 0;
            // Requested blocks are deduplicated and sent highest index first. Each index is split
            // into a column (b % 20) and a row (b / 20), with no payload; a call frame follows
            // every tenth request.
            foreach (int b in blocks.Distinct().OrderByDescending(v => v))
            {
                Frame(bits, new KgHeader(0, 4, conv, fourLevel, b % 20, b / 20, 0, 0), null);
                if (++n % DefaultSc == 0) CallFrame();
            }
            for (int i = 0; i < DefaultSc; i++) Frame(bits, new KgHeader(0, 3, conv, fourLevel, 3, 3, DefaultSc, 0), null);
            return Msk(bits, amplitude);
        }

        /// <summary>B.S.R Resent Picture: the blocks of a plate that were not received.</summary>
        public static short[] EncodeResent(Image picture, IEnumerable<int> blocks, bool conv, bool fourLevel = false, int sc = DefaultSc, double amplitude = 0.8, string call = "")
        {
            using var full = SstvEncoder.Fit(picture, 320, 240);
            byte[] rgb = Rgb(full);
            var bits = new List<double>();
            for (int i = 0; i < 256; i++) bits.Add((i & 1) == 1 ? +300 : -300);
            byte[] callBits = Encoding.Latin1.GetBytes(call.Trim().ToUpperInvariant())
                .SelectMany(b => Enumerable.Range(0, 8).Select(k => (byte)((b >> 7 - k) & 1))).ToArray();
            void CallFrame()
            { if (callBits.Length > 0) Frame(bits, new KgHeader(0, 6, conv, fourLevel, 0, 0, sc, callBits.Length), callBits); }
            for (int i = 0; i < 6; i++) CallFrame();
            int n = 0;
            // Resent blocks go out lowest index first, each taken from the same tile position as
            // in Encode.
            foreach (int v in blocks.Distinct().OrderBy(v => v))
            {
                int bx = v % 20, by = v / 20;
                var tile = new byte[16 * 16 * 3];
                for (int r = 0; r < 16; r++)
                    Buffer.BlockCopy(rgb, ((by * 16 + r) * 320 + bx * 16) * 3, tile, r * 48, 48);
                var (jpg, usc) = FitTile(tile, sc);
                Frame(bits, new KgHeader(0, 2, conv, fourLevel, bx, by, usc, jpg.Length), jpg);
                if (++n % DefaultSc == 0) CallFrame();
            }
            for (int i = 0; i < DefaultSc; i++) Frame(bits, new KgHeader(0, 3, conv, fourLevel, 20, 15, sc, 0), null);
            return Msk(bits, amplitude);
        }

        // A tile's payload must fit the 12-bit length field, so sc is backed off until it does (15
        // at the most); the scale used goes into the header.
        private static (byte[] Jpg, int Sc) FitTile(byte[] tile, int sc)
        {
            byte[] jpg;
            // The scale rises by one per attempt while the payload exceeds 4095. If even scale 15
            // is too long, the loop ends with sc at 16, and the payload encoded at 15 is returned
            // still over the limit.
            do { jpg = KgJpeg.Encode(tile, sc); } while (jpg.Length > 4095 && ++sc <= 15);
            return (jpg, Math.Min(sc, 15));
        }

        /// <summary>
        /// Each frame appends the sync symbols first. The header bits are then convolution-coded to
        /// HeaderBits and whitened in place, and always go out as two-level symbols regardless of
        /// FourLevel.
        /// </summary>
        private static void Frame(List<double> o, KgHeader h, byte[] data)
        {
            void Msk(IEnumerable<byte> l) { foreach (byte x in l) o.Add(x == 1 ? +300 : -300); }
            Msk(KgStvCode.Sync);
            byte[] hb = KgStvCode.ConvEncode(h.ToBits(), KgStvCode.HeaderBits);
            KgStvCode.Whiten(hb, hb.Length);
            Msk(hb);

            if (data == null || data.Length == 0) return;

            var pkt = new byte[data.Length + 16];
            Array.Copy(data, pkt, data.Length);
            int crc = KgStvCode.Crc16(data, 0, data.Length);
            // The 16 CRC bits are appended after the data, most significant first, one bit per
            // element.
            for (int i = 0; i < 16; i++) pkt[data.Length + i] = (byte)((crc >> 15 - i) & 1);

            // Whitening runs after the optional convolution coding, so it covers both data and
            // CRC.
            byte[] cod = h.Conv ? KgStvCode.ConvEncode(pkt, pkt.Length) : pkt;
            KgStvCode.Whiten(cod, cod.Length);
            if (!h.FourLevel) { Msk(cod); return; }
            // FSK4: 2 bits per symbol, four tone offsets
            for (int i = 0; i < cod.Length; i += 2)
            {
                // The first bit of each pair is the high bit, and an odd final bit is padded with
                // 0. For example, bits 1,0 give 2, which maps to +100 Hz.
                int v = cod[i] * 2 + (i + 1 < cod.Length ? cod[i + 1] : 0);
                o.Add(v switch { 0 => -300, 1 => -100, 2 => +100, _ => +300 });
            }
        }

        /// <summary>
        /// The phase carries across symbol boundaries, so frequency changes cause no jumps. An
        /// offset of +300 plays 1800 Hz, and -300 plays 1200 Hz.
        /// </summary>
        private static short[] Msk(List<double> bits, double amplitude)
        {
            // Each lead is 2400 samples of silence, placed before and after the tones.
            const int lead = Fs / 20, trail = 48 * 2;    // 50 ms lead silence, 2 ms fade
            var pcm = new short[lead + bits.Count * Sps + lead];
            double ph = 0, amp = Math.Clamp(amplitude, 0, 1) * 32767;
            int total = bits.Count * Sps;
            for (int i = 0; i < bits.Count; i++)
            {
                double w = 2 * Math.PI * (1500 + bits[i]) / Fs;
                for (int k = 0; k < Sps; k++)
                {
                    int n = i * Sps + k;
                    // The envelope ramps over the first and last 96 samples of the whole signal,
                    // not of each symbol. At n = 48 it is 0.5.
                    double env = Math.Min(1, Math.Min(n, total - 1 - n) / (double)trail);
                    pcm[lead + n] = (short)(amp * env * Math.Sin(ph));
                    ph += w;
                    // Wrapping keeps the phase within about 0 to 2π, so precision holds over long
                    // transmissions.
                    if (ph > 2 * Math.PI) ph -= 2 * Math.PI;
                }
            }
            return pcm;
        }

        /// <summary>
        /// The bitmap is converted to 24 bpp, and each row is read through Stride because rows may
        /// be padded. The pixel bytes in memory are blue, green, red, so they are reordered to R,
        /// G, B in a tightly packed, row-major array.
        /// </summary>
        private static byte[] Rgb(Bitmap b)
        {
            int w = b.Width, h = b.Height;
            using Bitmap bmp = b.Clone(new Rectangle(0, 0, w, h), PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var src = new byte[w * h * 3];
            var line = new byte[w * 3];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, line, 0, line.Length);
                for (int x = 0; x < w; x++) (src[(y * w + x) * 3], src[(y * w + x) * 3 + 1], src[(y * w + x) * 3 + 2]) = (line[x * 3 + 2], line[x * 3 + 1], line[x * 3]);
            }
            bmp.UnlockBits(data);
            return src;
        }
    }
}
