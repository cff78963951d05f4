/*
 * Turns encoded image bytes into QR text, and text into an onboarding payload. DecodeQrAsync first
 * decodes a copy scaled so its longer side is at most 1600 pixels. Only if that finds nothing does
 * it decode again at full size. Each pass writes the bytes into an in-memory stream and has the
 * Windows imaging decoder produce a BGRA bitmap with EXIF orientation applied. It then copies the
 * pixels out for ZXing, which retries on a centred square when the whole frame fails. Failures are
 * logged and returned as null instead of thrown.
 */
using System;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Utilities.Onboarding;
using Zenvatix.Matter.Shared;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using ZXing;
using ZXing.Common;

namespace midaLio
{
    /// <summary>
    /// Reads onboarding QR codes from encoded image bytes.
    /// </summary>
    public static class QrImageReader
    {
        /// <summary>
        /// Cap in pixels on the longer side during the first, downscaled pass.
        /// </summary>
        private const int MaxDecodeSize = 1600;

        public static BarcodeReaderGeneric CreateReader()
        {
            return new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    PossibleFormats = new[] { BarcodeFormat.QR_CODE },
                    TryHarder = true
                }
            };
        }

        public static string DecodeLuminance(BarcodeReaderGeneric reader, byte[] pixels, int width, int height)
        {
            // Pixels must be width × height × 4 bytes in BGRA order, as ToByteArray produces.
            var source = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var result = reader.Decode(source);
            if (result?.Text == null)
            {
                // Retry on the centred square; helps with wide photos of a label.
                result = reader.Decode(CropCenter(source, width, height));
            }
            return result?.Text;
        }

        public static async Task<string> DecodeQrAsync(byte[] imageBytes)
        {
            // One reader instance serves both passes.
            var reader = CreateReader();
            var text = await DecodeBitmapAsync(reader, imageBytes, MaxDecodeSize);
            if (text != null)
                return text;

            // A maxSize of 0 disables scaling, so this pass decodes the original resolution.
            return await DecodeBitmapAsync(reader, imageBytes, 0);
        }

        private static async Task<string> DecodeBitmapAsync(BarcodeReaderGeneric reader, byte[] imageBytes, int maxSize)
        {
            try
            {
                using var stream = new InMemoryRandomAccessStream();
                await WriteStreamAsync(stream, imageBytes);

                var decoder = await BitmapDecoder.CreateAsync(stream);
                // Images already within bounds are not resized: a 1200x900 photo resets maxSize to
                // 0.
                if (maxSize > 0 && decoder.PixelWidth <= maxSize && decoder.PixelHeight <= maxSize)
                    maxSize = 0;

                var transform = CreateTransform(decoder, maxSize);
                using var bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    transform,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);

                // The bitmap's own dimensions are used because the transform may have changed them
                // from the decoder's.
                var pixels = ToByteArray(bitmap, bitmap.PixelWidth, bitmap.PixelHeight);
                return DecodeLuminance(reader, pixels, bitmap.PixelWidth, bitmap.PixelHeight);
            }
            catch (Exception ex)
            {
                // Any error in reading or decoding is logged with its exception type and message
                // and becomes null, so DecodeQrAsync moves on to the full-size pass.
                Logger.Warning(StringDecoder.Decode(""), StringDecoder.Decode(""),
                    StringDecoder.Decode("6YxhNh7pru/ew2Y/G63g9MKGNCoVurTlzsN9NxuupbqK") + ex.GetType().Name + StringDecoder.Decode("kMM=") + ex.Message);
                return null;
            }
        }

        private static async Task WriteStreamAsync(InMemoryRandomAccessStream stream, byte[] bytes)
        {
            var writer = new DataWriter(stream);
            try
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
            }
            finally
            {
                // Detaching before disposing keeps the stream open for BitmapDecoder; disposing an
                // attached DataWriter would close it.
                writer.DetachStream();
                writer.Dispose();
            }

            // Rewind so the decoder reads from the first byte.
            stream.Seek(0);
        }

        private static BitmapTransform CreateTransform(BitmapDecoder decoder, int maxSize)
        {
            var transform = new BitmapTransform { InterpolationMode = BitmapInterpolationMode.Fant };
            if (maxSize <= 0)
                return transform;

            uint largest = Math.Max(decoder.PixelWidth, decoder.PixelHeight);
            // For 4000x3000 with maxSize 1600, scale is 0.4, giving 1600x1200 with the aspect
            // ratio kept.
            double scale = (double)maxSize / largest;
            transform.ScaledWidth = (uint)Math.Round(decoder.PixelWidth * scale);
            transform.ScaledHeight = (uint)Math.Round(decoder.PixelHeight * scale);
            return transform;
        }

        public static bool TryParsePayload(string text, out QrCodePayload payload)
        {
            payload = null;
            return text != null && QrCodePayload.TryParse(text, out payload);
        }

        public static byte[] ToByteArray(SoftwareBitmap bitmap, int width, int height)
        {
            // Four bytes per pixel matches the Bgra8 format requested from the decoder.
            var buffer = new Windows.Storage.Streams.Buffer((uint)(width * height * 4));
            bitmap.CopyToBuffer(buffer);
            var bytes = new byte[(int)buffer.Length];
            DataReader.FromBuffer(buffer).ReadBytes(bytes);
            return bytes;
        }

        private static LuminanceSource CropCenter(LuminanceSource source, int width, int height)
        {
            int size = Math.Min(width, height);
            // Takes the largest centred square: for 1600x1200, size is 1200 and the origin is
            // (200, 0).
            return source.crop((width - size) / 2, (height - size) / 2, size, size);
        }
    }
}
