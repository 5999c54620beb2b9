/*
 * Sorts and renders label data that may be a PDF or a raster image. Raw bytes are trimmed by
 * Normalize, then their leading bytes pick a path: PDF goes through PdfiumRasterizer and images
 * through GDI+. Both paths end as a System.Drawing bitmap, which becomes a frozen WPF image or PNG
 * bytes. Preview failures surface as SupplierAuthException with a readable message. Tracking
 * numbers are pulled from text, from raw bytes or from a barcode in the image, and all three share
 * one pattern.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;

namespace CloudLabelPrinter.App.Services;

internal static class WaybillDocument
{
    /// <summary>
    /// Resolution used for on-screen previews; RenderPng takes its dpi from the caller instead.
    /// </summary>
    private const int PreviewDpi = 203;

    /// <summary>
    /// Matches a known prefix followed by a set count of digits. The lookarounds reject a match
    /// inside a longer run of letters or digits, so "XYT123456789012" gives nothing, while "单号
    /// yt123456789012" gives YT123456789012 after upper-casing.
    /// </summary>
    private static readonly Regex TrackingPattern = new(
        @"(?<![A-Z0-9])(YT\d{12,14}|SF\d{11,15}|JT\d{12,15}|TT\d{12,15}|ZTO\d{11,15})(?![A-Z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Strips a UTF-8 byte order mark and then any leading spaces, tabs or line breaks, so the
    /// signature checks see the real first byte. The same array comes back when nothing was
    /// stripped. Otherwise a shorter copy comes back, which is empty if the input held only these
    /// bytes.
    /// </summary>
    public static byte[] Normalize(byte[] raw)
    {
        var offset = 0;
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
        {
            offset = 3;
        }

        while (offset < raw.Length && (raw[offset] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n'))
        {
            offset++;
        }

        if (offset == 0)
        {
            return raw;
        }

        var normalized = new byte[raw.Length - offset];
        Buffer.BlockCopy(raw, offset, normalized, 0, normalized.Length);
        return normalized;
    }

    public static bool CanPreview(byte[] data) => IsPdf(data) || IsRaster(data);

    /// <summary>
    /// Only HTML gets its own message; everything else, including empty data, gets the generic one.
    /// </summary>
    public static string UnsupportedMessage(byte[] data)
    {
        if (IsHtml(data))
        {
            return "后台返回的是网页版电子面单，打印助手目前只支持 PDF 或图片面单。";
        }

        return "后台返回的电子面单不是有效 PDF 文件。";
    }

    /// <summary>
    /// Full-size decode through GDI+; any failure, including unsupported content, yields null
    /// rather than an exception.
    /// </summary>
    public static BitmapSource? TryDecodeImage(byte[] data)
    {
        data = Normalize(data);
        try
        {
            using var bitmap = LoadRaster(data);
            return ToBitmapSource(bitmap);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes through WPF at a reduced height, with the width scaled to keep the aspect ratio.
    /// </summary>
    public static BitmapSource? TryDecodeThumb(byte[] data, int maxPixelHeight)
    {
        data = Normalize(data);
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the using block can dispose it;
            // Freeze then lets the image cross threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Heights below 80 are raised to 80, so a caller's 0 or negative value still gives a
            // usable thumbnail.
            bitmap.DecodePixelHeight = Math.Max(80, maxPixelHeight);
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // If WPF cannot decode the data, this falls back to the full-size GDI+ path, which may
            // still return null.
            return TryDecodeImage(data);
        }
    }

    public static (BitmapSource Image, double WidthPoints, double HeightPoints) RenderPreview(byte[] data)
    {
        try
        {
            // RenderBitmap runs first, so content that is neither PDF nor image gets its own message.
            using var bitmap = RenderBitmap(data, PreviewDpi);
            var (width, height) = GetPageSizePoints(data);
            return (ToBitmapSource(bitmap), width, height);
        }
        catch (SupplierAuthException)
        {
            // Rethrown as is, so the unsupported-format message from RenderBitmap is not wrapped a
            // second time.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, such as a PDF engine that fails to load, is wrapped with a prefix
            // and the innermost readable message from Describe.
            throw new SupplierAuthException("电子面单无法展示：" + Describe(exception));
        }
    }

    /// <summary>
    /// Renders a PDF at the given dpi, or loads an image at its own size, and returns PNG bytes.
    /// Unsupported data throws SupplierAuthException without the wrapping RenderPreview adds.
    /// </summary>
    public static byte[] RenderPng(byte[] data, int dpi)
    {
        using var bitmap = RenderBitmap(data, dpi);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// PDF sizes come from the rasterizer; images are taken as 96 pixels per inch, so an 800 × 1200
    /// pixel image gives 600 × 900 points.
    /// </summary>
    public static (double Width, double Height) GetPageSizePoints(byte[] data)
    {
        if (IsPdf(data))
        {
            var size = PdfiumRasterizer.GetPageSizePoints(data);
            return (size.Width, size.Height);
        }

        using var bitmap = LoadRaster(data);
        var widthPoints = bitmap.Width * 72d / 96d;
        var heightPoints = bitmap.Height * 72d / 96d;
        return (widthPoints, heightPoints);
    }

    /// <summary>
    /// Checks for PDF before the raster signatures; the dpi argument only affects the PDF path.
    /// </summary>
    private static System.Drawing.Bitmap RenderBitmap(byte[] data, int dpi)
    {
        if (IsPdf(data))
        {
            return PdfiumRasterizer.RenderBitmap(data, dpi);
        }

        if (IsRaster(data))
        {
            return LoadRaster(data);
        }

        throw new SupplierAuthException(UnsupportedMessage(data));
    }

    private static System.Drawing.Bitmap LoadRaster(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        // With validateImageData set, GDI+ checks the data while loading, so corrupt bytes fail
        // here.
        using var image = System.Drawing.Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
        // The copy is needed because an image from FromStream relies on its stream, which is
        // disposed when this method returns.
        return new System.Drawing.Bitmap(image);
    }

    /// <summary>
    /// Converts by encoding to PNG in memory and decoding with WPF; OnLoad and Freeze give a
    /// self-contained image usable on any thread.
    /// </summary>
    private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        using var encoded = new MemoryStream();
        bitmap.Save(encoded, System.Drawing.Imaging.ImageFormat.Png);
        // Rewinds after Save, or WPF would start reading at the end of the stream.
        encoded.Position = 0;

        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.StreamSource = encoded;
        source.EndInit();
        source.Freeze();
        return source;
    }

    public static bool IsRealTrackingNumber(string? value) =>
        !string.IsNullOrWhiteSpace(NormalizeTracking(value));

    /// <summary>
    /// Placeholder texts become null. Other text returns the matched number if one is found, else
    /// the trimmed text unchanged, so IsRealTrackingNumber is true for any non-blank,
    /// non-placeholder text.
    /// </summary>
    public static string? NormalizeTracking(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrWhiteSpace(text) || text is "未申请" or "电子面单" or "未申请电子面单")
        {
            return null;
        }

        return TryExtractTracking(text) ?? text;
    }

    public static string? TryExtractTracking(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var match = TrackingPattern.Match(text);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Reads the bytes as ASCII, where bytes above 127 become '?', which still leaves the
    /// ASCII-only pattern findable.
    /// </summary>
    public static string? TryExtractTracking(byte[] data)
    {
        if (data is null || data.Length == 0)
        {
            return null;
        }

        return TryExtractTracking(Encoding.ASCII.GetString(data));
    }

    /// <summary>
    /// Reads only the 1D formats listed below. A decoded value goes through NormalizeTracking, so
    /// placeholders are rejected and text without a known prefix is returned trimmed.
    /// </summary>
    public static string? TryReadTrackingFromImage(BitmapSource? image)
    {
        if (image is null)
        {
            return null;
        }

        try
        {
            // Converted to BGRA32 first, so a 24-bit or grayscale image is read as the same
            // layout as the buffer below.
            var converted = new WriteableBitmap(new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0));
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // Four bytes per BGRA32 pixel with no row padding, so the buffer is width × height ×
            // 4; 600 × 1000 needs 2,400,000 bytes.
            var stride = width * 4;
            var pixels = new byte[stride * height];
            converted.CopyPixels(pixels, stride, 0);

            var source = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new ZXing.Common.DecodingOptions
                {
                    TryHarder = true,
                    PossibleFormats = new List<BarcodeFormat>
                    {
                        BarcodeFormat.CODE_128,
                        BarcodeFormat.CODE_39,
                        BarcodeFormat.CODE_93,
                        BarcodeFormat.ITF
                    }
                }
            };

            var result = reader.Decode(source);
            // A null result, meaning no barcode was found, gives null here.
            return NormalizeTracking(result?.Text);
        }
        catch
        {
            // Any conversion or decode error is treated as no tracking number.
            return null;
        }
    }

    /// <summary>
    /// Checks for the "%PDF" header; call after Normalize, since a leading byte order mark or
    /// whitespace would hide it.
    /// </summary>
    public static bool IsPdf(byte[] data)
    {
        return StartsWith(data, 0x25, 0x50, 0x44, 0x46);
    }

    /// <summary>
    /// Accepts the PNG, JPEG, GIF and BMP signatures; other image types count as unsupported.
    /// </summary>
    private static bool IsRaster(byte[] data)
    {
        return StartsWith(data, 0x89, 0x50, 0x4E, 0x47) ||
               StartsWith(data, 0xFF, 0xD8, 0xFF) ||
               StartsWith(data, 0x47, 0x49, 0x46, 0x38) ||
               StartsWith(data, 0x42, 0x4D);
    }

    private static bool IsHtml(byte[] data)
    {
        // Looks only at the first 256 bytes, decoded as UTF-8, for an html tag or doctype in any
        // letter case.
        var length = Math.Min(data.Length, 256);
        if (length == 0)
        {
            return false;
        }

        var head = Encoding.UTF8.GetString(data, 0, length);
        return head.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
               head.Contains("<!doctype html", StringComparison.OrdinalIgnoreCase);
    }

    private static bool StartsWith(byte[] data, params byte[] prefix)
    {
        // Data shorter than the prefix never matches, which also covers empty arrays.
        if (data.Length < prefix.Length)
        {
            return false;
        }

        for (var index = 0; index < prefix.Length; index++)
        {
            if (data[index] != prefix[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>P/Invoke 或静态初始化失败时，最内层的异常往往才有可读原因。</summary>
    private static string Describe(Exception exception)
    {
        // Descends only through loader-type exceptions that have an inner exception; any other
        // type stops the walk at itself.
        var current = exception;
        while (current.InnerException is not null &&
               current is TypeInitializationException or DllNotFoundException or BadImageFormatException)
        {
            current = current.InnerException;
        }

        // Falls back to the outer exception's type name when the chosen message is blank.
        return string.IsNullOrWhiteSpace(current.Message) ? exception.GetType().Name : current.Message;
    }
}
