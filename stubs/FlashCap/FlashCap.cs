// Stand-in for the FlashCap camera package, which is not served here: the members CameraForm
// calls, over one capture device that produces frames of a moving test pattern (colour bars and
// a block that walks across them, with the frame number), as a camera would.
using System.Drawing;
using System.Drawing.Imaging;

namespace FlashCap
{
    public enum PixelFormats { Unknown, RGB24 }

    public sealed class VideoCharacteristics
    {
        internal VideoCharacteristics(int width, int height, double fps)
        {
            Width = width; Height = height; FramesPerSecond = fps;
        }

        /// <summary>
        /// Always RGB24 in this stub, whereas FlashCap reports the format the device actually
        /// delivers.
        /// </summary>
        public PixelFormats PixelFormat => PixelFormats.RGB24;
        public int Width { get; }
        public int Height { get; }
        public double FramesPerSecond { get; }
    }

    public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

    public sealed class PixelBuffer
    {
        private readonly byte[] _image;
        internal PixelBuffer(byte[] image) => _image = image;

        /// <summary>The frame as an image file (BMP).</summary>
        public byte[] CopyImage() => (byte[])_image.Clone();
    }

    public sealed class PixelBufferScope
    {
        internal PixelBufferScope(PixelBuffer buffer) => Buffer = buffer;
        public PixelBuffer Buffer { get; }
    }

    public sealed class CaptureDevices
    {
        /// <summary>
        /// Always returns one fixed test-pattern device with two formats, whereas FlashCap lists
        /// the machine's real capture devices.
        /// </summary>
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() =>
            [new CaptureDeviceDescriptor("Test pattern camera",
                [new VideoCharacteristics(640, 480, 10), new VideoCharacteristics(1280, 720, 10)])];
    }

    public sealed class CaptureDeviceDescriptor
    {
        internal CaptureDeviceDescriptor(string name, VideoCharacteristics[] characteristics)
        {
            Name = name; Characteristics = characteristics;
        }

        public string Name { get; }
        public VideoCharacteristics[] Characteristics { get; }

        /// <summary>
        /// Completes at once and opens no hardware, whereas FlashCap opens the chosen device.
        /// </summary>
        public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, PixelBufferArrivedDelegate pixelBufferArrived) =>
            Task.FromResult(new CaptureDevice(characteristics, pixelBufferArrived));
    }

    public sealed class CaptureDevice : IDisposable
    {
        private readonly VideoCharacteristics _format;
        private readonly PixelBufferArrivedDelegate _arrived;
        private System.Threading.Timer? _timer;
        private int _frame, _busy;

        internal CaptureDevice(VideoCharacteristics format, PixelBufferArrivedDelegate arrived)
        {
            _format = format; _arrived = arrived;
        }

        public Task StartAsync()
        {
            int period = (int)(1000 / _format.FramesPerSecond);
            _timer ??= new System.Threading.Timer(_ => Tick(), null, 0, period);
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            _timer?.Dispose();
            _timer = null;
            return Task.CompletedTask;
        }

        public void Dispose() => StopAsync();

        private void Tick()
        {
            // A frame still being handed on is not overtaken by the next one.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try { _arrived(new PixelBufferScope(new PixelBuffer(Render(_frame++)))); }
            finally { Volatile.Write(ref _busy, 0); }
        }

        private byte[] Render(int n)
        {
            int w = _format.Width, h = _format.Height;
            using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                Color[] bars = [Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue, Color.Black];
                for (int i = 0; i < bars.Length; i++)
                    using (var b = new SolidBrush(bars[i])) g.FillRectangle(b, i * w / bars.Length, 0, w / bars.Length + 1, h);
                int size = h / 5, x = n * 8 % (w + size) - size;
                g.FillRectangle(Brushes.DimGray, x, h / 2 - size / 2, size, size);
                using var font = new Font(FontFamily.GenericMonospace, h / 20f);
                g.DrawString($"frame {n}", font, Brushes.Black, 8, h - h / 10);
            }
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Bmp);
            return ms.ToArray();
        }
    }
}
