using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace midaLio
{
    /// <summary>
    /// Renders text as a QR code image (ZXing), for the phone scanner's link.
    /// </summary>
    public static class QrCodeFactory
    {
        public static ImageSource CreateImage(string text)
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = 240, Height = 240, Margin = 1 }
            };
            var pixels = writer.Write(text);
            var image = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgra32, null, pixels.Pixels, pixels.Width * 4);
            image.Freeze();
            return image;
        }
    }
}
