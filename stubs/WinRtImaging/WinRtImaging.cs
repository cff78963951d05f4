// Stand-in for WinRT's image decoding (Windows.Graphics.Imaging, Windows.Storage.Streams), which
// runs on Windows only: the members QrImageReader calls, for its plain net10.0 build in the tests.
// It decodes the image (PNG, JPEG, BMP …) with StbImageSharp into Bgra8 pixels, at the size the
// transform asks for.
using StbImageSharp;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new MemoryStream();

        public void Seek(ulong position) => Data.Position = (long)position;

        public void Dispose() => Data.Dispose();
    }

    public sealed class DataWriter(InMemoryRandomAccessStream stream) : IDisposable
    {
        public void WriteBytes(byte[] value) => stream.Data.Write(value);

        public Task<uint> StoreAsync() => Task.FromResult((uint)stream.Data.Length);

        public Task<bool> FlushAsync() => Task.FromResult(true);

        public InMemoryRandomAccessStream DetachStream() => stream;

        public void Dispose()
        {
        }
    }

    public sealed class Buffer(uint capacity)
    {
        internal byte[] Bytes { get; } = new byte[capacity];

        public uint Length { get; internal set; }
    }

    public sealed class DataReader
    {
        private readonly Buffer buffer;

        private DataReader(Buffer buffer) => this.buffer = buffer;

        public static DataReader FromBuffer(Buffer buffer) => new DataReader(buffer);

        public void ReadBytes(byte[] value) => Array.Copy(buffer.Bytes, value, value.Length);
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Premultiplied }

    public enum ExifOrientationMode { RespectExifOrientation }

    public enum ColorManagementMode { DoNotColorManage }

    public enum BitmapInterpolationMode { Fant }

    public sealed class BitmapTransform
    {
        public BitmapInterpolationMode InterpolationMode { get; set; }

        public uint ScaledWidth { get; set; }

        public uint ScaledHeight { get; set; }
    }

    public sealed class BitmapDecoder
    {
        private readonly ImageResult image;

        private BitmapDecoder(ImageResult image) => this.image = image;

        public uint PixelWidth => (uint)image.Width;

        public uint PixelHeight => (uint)image.Height;

        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream) =>
            Task.FromResult(new BitmapDecoder(ImageResult.FromMemory(stream.Data.ToArray(), ColorComponents.RedGreenBlueAlpha)));

        // Nearest-neighbour scaling to the transform's size; RGBA becomes BGRA.
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alphaMode, BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            int width = transform.ScaledWidth == 0 ? image.Width : (int)transform.ScaledWidth;
            int height = transform.ScaledHeight == 0 ? image.Height : (int)transform.ScaledHeight;
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int from = ((y * image.Height / height * image.Width) + (x * image.Width / width)) * 4;
                    int to = ((y * width) + x) * 4;
                    pixels[to] = image.Data[from + 2];
                    pixels[to + 1] = image.Data[from + 1];
                    pixels[to + 2] = image.Data[from];
                    pixels[to + 3] = image.Data[from + 3];
                }
            }
            return Task.FromResult(new SoftwareBitmap(width, height, pixels));
        }
    }

    public sealed class SoftwareBitmap(int width, int height, byte[] pixels) : IDisposable
    {
        public int PixelWidth => width;

        public int PixelHeight => height;

        public void CopyToBuffer(Windows.Storage.Streams.Buffer buffer)
        {
            pixels.CopyTo(buffer.Bytes, 0);
            buffer.Length = (uint)pixels.Length;
        }

        public void Dispose()
        {
        }
    }
}
