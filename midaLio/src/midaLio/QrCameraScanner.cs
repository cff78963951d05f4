/*
 * Wraps a Windows media capture pipeline for a WPF window. StartCaptureAsync must run first to
 * build the MediaCapture and MediaFrameReader; after that, OnFrameArrived runs on a background
 * thread for each frame. Each frame's Bgra8 bytes go to PushPreviewFrame, which writes them
 * through the UI dispatcher, and on every third frame they also go to TryDecodeAndPublish, which
 * hands them to the QrImageReader helpers. The _published flag is shared between the frame thread
 * and ResetState and is changed with Interlocked, so a payload is published once per arming.
 * Dispose unhooks the frame handler before it releases the reader and the capture.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zenvatix.Matter.Core.Utilities.Onboarding;
using Zenvatix.Matter.Shared;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using ZXing;

namespace midaLio;

/// <summary>
/// Drives the QR scanner camera and decodes Matter onboarding payloads off the live preview.
/// <see cref="StartCaptureAsync"/> opens the first color video source, selects its largest format
/// up to 1920 pixels wide and starts a <see cref="MediaFrameReader"/>. Each frame is converted to
/// Bgra8 and written to the <see cref="Preview"/> bitmap on the UI thread; every third frame is
/// decoded. The first valid Matter payload is published via <see cref="Payload"/> and the
/// payload-ready handlers, after which frames are ignored until <see cref="ResetState"/> is called.
/// A decoded result that is not a valid Matter payload does not stop the scan; it is logged once.
/// </summary>
public sealed class QrCameraScanner : ObservableBase, IDisposable
{
    // Decoded text is shortened to this many characters before it is written to the log.
    private const int PayloadPreviewMaxLength = 40;

    /// <summary>
    /// Created once by QrImageReader.CreateReader and reused for every decode attempt; only the
    /// frame callback uses it.
    /// </summary>
    private readonly BarcodeReaderGeneric _reader;
    private MediaCapture? _mediaCapture;
    private MediaFrameReader? _frameReader;
    private WriteableBitmap? _previewBitmap;
    private string _status;
    /// <summary>
    /// Counts frames that reached the preview step. Zero means no frame has been processed yet,
    /// which triggers the one-time size log.
    /// </summary>
    private int _frameCounter;
    /// <summary>
    /// Number of decode attempts so far, reported in the periodic frame log.
    /// </summary>
    private int _framesAttempted;
    /// <summary>
    /// Holds 0 while armed and 1 once a payload is published. It is an int so that
    /// Interlocked.Exchange can test and set it in one step.
    /// </summary>
    private int _published;
    /// <summary>
    /// Makes the non-Matter message appear only on its first occurrence; ResetState does not clear
    /// it.
    /// </summary>
    private bool _loggedNonMatter;
    private bool _disposed;
    private EventHandler? _payloadReady;
    /// <summary>
    /// Last seen frame size, refreshed on the first processed frame and repeated in the periodic
    /// log.
    /// </summary>
    private string _resolution = StringCipher.Decode("BDFqDS7J4w==");

    public QrCameraScanner()
    {
        _reader = QrImageReader.CreateReader();
        _status = StringCipher.Decode("IitgETXX48xRK2kGYd3sxhQtYIHBGA==");
    }

    /// <summary>
    /// Adds a handler without a lock. It combines against a snapshot and retries if another thread
    /// replaced the delegate in between, so concurrent adds and removes do not drop each other's
    /// handlers.
    /// </summary>
    public void AddPayloadReadyHandler(EventHandler handler)
    {
        var current = _payloadReady;
        EventHandler? previous;
        do
        {
            previous = current;
            var combined = (EventHandler?)Delegate.Combine(previous, handler);
            // CompareExchange returns the value it found; if that differs from the snapshot, the
            // loop rebuilds from the newer value.
            current = Interlocked.CompareExchange(ref _payloadReady, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Same retry pattern as adding. Removing a handler that is not attached returns the delegate
    /// unchanged, so the exchange succeeds and the loop ends after one pass.
    /// </summary>
    public void RemovePayloadReadyHandler(EventHandler handler)
    {
        var current = _payloadReady;
        EventHandler? previous;
        do
        {
            previous = current;
            var remaining = (EventHandler?)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref _payloadReady, remaining, previous);
        }
        while (current != previous);
    }

    public QrCodePayload? Payload { get; private set; }

    public ImageSource? Preview => _previewBitmap;

    public string Status => _status;

    /// <summary>
    /// Repeated values raise nothing. The change notice is invoked synchronously on the dispatcher,
    /// and nothing is raised when there is no Application.
    /// </summary>
    private void UpdateStatus(string status)
    {
        if (_status == status)
        {
            return;
        }

        _status = status;
        Application.Current?.Dispatcher.Invoke(RaiseStatusChanged);
    }

    /// <summary>
    /// Clears the published payload and re-arms the scan so the next valid payload decoded from
    /// the live preview is published again.
    /// </summary>
    public void ResetState()
    {
        // Payload is cleared before the flag is rearmed; in the other order, a frame publishing
        // right after rearming could have its payload overwritten with null.
        Payload = null;
        Interlocked.Exchange(ref _published, 0);
        UpdateStatus(StringCipher.Decode("ITBoDTWe+cMUf2ICLNv/ylE+dUM11uiLIA0hAC7a6IseMSEXKdutzxQpaAAkkA=="));
    }

    public async Task StartCaptureAsync()
    {
        try
        {
            // Takes the first source group that has any color preview or record stream, in the
            // order FindAllAsync returns the groups.
            var group = (await MediaFrameSourceGroup.FindAllAsync())
                .FirstOrDefault(candidate => candidate.SourceInfos.Any(IsColorVideoSource));
            if (group is null)
            {
                UpdateStatus("No color or depth camera available");
                Logger.Warning(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("IitgETX//tIfPA=="), "No media frame source group available for scanning");
                return;
            }

            _mediaCapture = new MediaCapture();
            // ExclusiveControl is what allows SetFormatAsync later, and the Cpu memory preference
            // makes frames arrive as SoftwareBitmap, which the frame handler reads.
            await _mediaCapture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            });

            // The group was chosen for having a color source, but the initialized capture's frame
            // sources are checked again and may still yield none.
            var source = _mediaCapture.FrameSources.Values.FirstOrDefault(candidate => IsColorVideoSource(candidate.Info));
            if (source is null)
            {
                UpdateStatus("Color or depth stream unavailable");
                Logger.Warning(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("IitgETX//tIfPA=="), StringCipher.Decode("Mj5sBjPfrcIfNnUKINLk2BQ7IQE0yq3OCS9uECTarcUef2IMLdH42VE5cwIs263YHipzACQ="));
                return;
            }

            // The format is chosen before the reader is created so that the reader streams the
            // chosen size; a failure here is only logged, and capture continues with the current
            // format.
            await PreferHighestResolutionFormatAsync(source);

            _frameReader = await _mediaCapture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            _frameReader.FrameArrived += OnFrameArrived;
            // The handler is attached before StartAsync so that early frames are not missed.
            var status = await _frameReader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                UpdateStatus($"Unable to start frame reader: {status}{StringCipher.Decode("WHE=")}");
                Logger.Error(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("IitgETX//tIfPA=="), $"{StringCipher.Decode("Ny1gDiSe/84QO2QRYczozQQsZAdhyuKLAitgETWErQ==")}{status}");
                return;
            }

            UpdateStatus(StringCipher.Decode("ITBoDTWe+cMUf2ICLNv/ylE+dUM11uiLIA0hAC7a6IseMSEXKdutzxQpaAAkkA=="));
        }
        catch (UnauthorizedAccessException)
        {
            UpdateStatus("Camera is not available");
            Logger.Warning(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("IitgETX//tIfPA=="), "Camera access denied or no camera present");
        }
        catch (Exception exception)
        {
            UpdateStatus("Unable to open camera: " + exception.Message);
            Logger.Error(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("IitgETX//tIfPA=="), "Unable to open camera: " + exception.Message);
        }
    }

    /// <summary>
    /// Picks the format with the largest pixel area among those at most 1920 wide; height is not
    /// limited. For example, from 1280x720, 1920x1080 and 2560x1440 it picks 1920x1080. Entries
    /// with no video format are skipped, and if none remain the source is left unchanged. The area
    /// is computed as a long so the product of two uint values cannot wrap.
    /// </summary>
    private static async Task PreferHighestResolutionFormatAsync(MediaFrameSource source)
    {
        try
        {
            var format = source.SupportedFormats
                .Where(candidate => candidate.VideoFormat != null && !(candidate.VideoFormat.Width > 1920u))
                .OrderByDescending(candidate => (long)candidate.VideoFormat.Width * candidate.VideoFormat.Height)
                .FirstOrDefault();
            if (format is null)
            {
                return;
            }

            Logger.Info(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), nameof(PreferHighestResolutionFormatAsync),
                $"{StringCipher.Decode("MjduDDLX48xR")}{format.VideoFormat.Width}{StringCipher.Decode("CQ==")}{format.VideoFormat.Height} of {source.SupportedFormats.Count}{StringCipher.Decode("USx0EzHR/98UOyEFLszgygUs")}");
            await source.SetFormatAsync(format);
        }
        catch (Exception exception)
        {
            Logger.Warning(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), nameof(PreferHighestResolutionFormatAsync), "Unable to select camera format: " + exception.Message);
        }
    }

    /// <summary>
    /// Only color sources with a preview or record stream qualify, so depth, infrared and
    /// photo-only streams are excluded.
    /// </summary>
    private static bool IsColorVideoSource(MediaFrameSourceInfo info) =>
        info.SourceKind == MediaFrameSourceKind.Color
        && (info.MediaStreamType == MediaStreamType.VideoPreview || info.MediaStreamType == MediaStreamType.VideoRecord);

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Frames are skipped once the scanner is disposed or a payload has already been published.
        if (_disposed || _published != 0)
        {
            return;
        }

        try
        {
            // TryAcquireLatestFrame may return null, or a frame with no video bitmap; either case
            // just ends this callback.
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null)
            {
                return;
            }

            // Convert to the format the preview and the decoder work in, so the WriteableBitmap,
            // the pixel bytes and the decoder's byte layout always agree.
            using var converted = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? SoftwareBitmap.Copy(bitmap)
                : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            // The counter is never reset, so the size and source format are logged once per
            // scanner instance.
            if (_frameCounter == 0)
            {
                _resolution = $"{width}{StringCipher.Decode("CQ==")}{height}";
                Logger.Info(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("PjFHESDT6OoDLWgVJNo="),
                    $"Preview frame {_resolution}, source {bitmap.BitmapPixelFormat}");
            }

            // The same byte array feeds both the preview and the decoder, so each frame's pixels
            // are copied out once.
            var pixels = QrImageReader.ToByteArray(converted, width, height);
            PushPreviewFrame(pixels, width, height);

            // Decodes every third processed frame: counters 3, 6 and 9 decode, while 1, 2, 4 and 5
            // only update the preview, which keeps decoding off most frames.
            var counter = _frameCounter + 1;
            _frameCounter = counter;
            if (counter % 3 == 0)
            {
                TryDecodeAndPublish(pixels, width, height);
            }

            // A progress line is logged every 150 processed frames; at one attempt per three
            // frames, that is 50 more decode attempts between lines.
            if (_frameCounter % 150 == 0)
            {
                Logger.Info(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("PjFHESDT6OoDLWgVJNo="),
                    $"{_frameCounter} frames ({_resolution}{StringCipher.Decode("XX8=")}{_framesAttempted})");
            }
        }
        catch (Exception exception)
        {
            // A failure on one frame is logged, and later frames are still handled.
            Logger.Warning(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("PjFHESDT6OoDLWgVJNo="), StringCipher.Decode("NS1uEzHb6YsQf2cRINPokVE=") + exception.GetType().Name + StringCipher.Decode("S38=") + exception.Message);
        }
    }

    private void PushPreviewFrame(byte[] pixels, int width, int height)
    {
        // Dispatcher.Invoke marshals the WriteableBitmap mutation to the UI thread; WriteableBitmap
        // is not thread-safe, and FrameArrived runs on a background thread.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // The bitmap is rebuilt only when it is missing or the frame size changes, and Preview
            // is raised only then; other frames update the same bitmap in place.
            if (_previewBitmap == null || _previewBitmap.PixelWidth != width || _previewBitmap.PixelHeight != height)
            {
                _previewBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                OnPropertyChanged(nameof(Preview));
            }

            // The stride is width times 4, four bytes per Bgra8 pixel; for a width of 1280 that is
            // 5120 bytes per row.
            _previewBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        });
    }

    /// <summary>
    /// A null decode means no code was found in this frame and leaves the status unchanged.
    /// </summary>
    private void TryDecodeAndPublish(byte[] pixels, int width, int height)
    {
        _framesAttempted++;
        var text = QrImageReader.DecodeLuminance(_reader, pixels, width, height);
        if (text is null)
        {
            return;
        }

        if (!QrImageReader.TryParsePayload(text, out var payload))
        {
            // A decoded plain barcode (or any other non-Matter string) is not an error: log it
            // once and keep polling.
            if (!_loggedNonMatter)
            {
                _loggedNonMatter = true;
                Logger.Info(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), nameof(TryDecodeAndPublish),
                    StringCipher.Decode("IzpgB2Hfrfojf2IMJdut3xk+dUMoza3FHishAmHz7N8FOnNDMtv53gF/Ygwl27eL") + ShortenForLog(text));
            }
            UpdateStatus("Searching for a Matter QR code");
            return;
        }

        // Exchange sets the flag and returns its old value, so if two frames reach this point only
        // the first one publishes.
        if (Interlocked.Exchange(ref _published, 1) != 0)
        {
            return;
        }

        // Payload is assigned before the handlers run so that they can read it.
        Payload = payload;
        Logger.Info(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), nameof(TryDecodeAndPublish), $"{StringCipher.Decode("IjxgDS/b6Ys=")}{payload}");
        // Handlers run on the UI thread and synchronously, so the frame callback waits until they
        // return.
        Application.Current?.Dispatcher.Invoke(RaisePayloadReady);
    }

    /// <summary>
    /// Text up to 40 characters is returned unchanged; longer text keeps its first 40 characters
    /// and gets a suffix appended.
    /// </summary>
    private static string ShortenForLog(string text)
    {
        if (text.Length > PayloadPreviewMaxLength)
        {
            return text.Substring(0, PayloadPreviewMaxLength) + StringCipher.Decode("k9+n");
        }

        return text;
    }

    /// <summary>
    /// FrameArrived is unhooked before the reader is disposed so that no callback runs against a
    /// disposed reader. If disposal throws, the error is logged at debug level and _disposed stays
    /// false, so a later call tries again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (_frameReader != null)
            {
                _frameReader.FrameArrived -= OnFrameArrived;
                _frameReader.Dispose();
                _frameReader = null;
            }

            if (_mediaCapture != null)
            {
                _mediaCapture.Dispose();
                _mediaCapture = null;
            }

            _disposed = true;
        }
        catch (Exception exception)
        {
            Logger.Debug(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode("NTZyEy7N6A=="), StringCipher.Decode("NC1zDDOe/84dOmAQKNDqiwU3ZEMi3+DOAz47Qw==") + exception.Message);
        }
    }

    private void RaiseStatusChanged() =>
        OnPropertyChanged(StringCipher.Decode("IitgFzTN"));

    /// <summary>
    /// The null-conditional call does nothing when no handler is attached.
    /// </summary>
    private void RaisePayloadReady() =>
        _payloadReady?.Invoke(this, EventArgs.Empty);
}
