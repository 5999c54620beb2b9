/*
 * Prints a single waybill page on a Windows printer through System.Drawing. Print checks the
 * printer, picks a DPI and renders the label data to PNG at that DPI. It then places the image on
 * a white 76 × 130 mm canvas and draws that canvas over the whole paper in millimetres.
 * CreatePrintPreview builds the same canvas at 203 DPI, so the preview layout matches the print.
 * Each stream and intermediate bitmap is disposed by the method that uses it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace CloudLabelPrinter.App.Services;

public sealed class WindowsPrintService
{
    private const double PointsPerInch = 72;
    private const double MillimetersPerInch = 25.4;
    private const double StandardWidthMillimeters = 76;
    private const double StandardHeightMillimeters = 130;
    /// <summary>
    /// Content fills at most 92% of the canvas in each direction. The top offset is 2% of the
    /// canvas height, and with no horizontal shift the content is centred across.
    /// </summary>
    private const double EmbeddedContentScale = 0.92;
    private const double EmbeddedTopOffsetScale = 0.02;
    private const double EmbeddedHorizontalOffsetScale = 0;
    private const int FallbackDpi = 203;

    public IReadOnlyList<string> GetInstalledPrinterNames()
    {
        // Sorted by the current culture, ignoring case.
        return PrinterSettings.InstalledPrinters
            .Cast<string>()
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public string? GetDefaultPrinterName()
    {
        // A new PrinterSettings refers to the system default printer; if it is not valid, null is
        // returned.
        var settings = new PrinterSettings();
        return settings.IsValid ? settings.PrinterName : null;
    }

    /// <summary>
    /// Returns the DPI used for rendering. pdfContent may be a PDF or a supported image, as
    /// RenderPng decides; an invalid printer name throws.
    /// </summary>
    public int Print(byte[] pdfContent, double pageWidthPoints, double pageHeightPoints, string printerName, string jobName)
    {
        var printerSettings = new PrinterSettings { PrinterName = printerName };
        if (!printerSettings.IsValid)
        {
            throw new InvalidOperationException($"找不到打印机“{printerName}”。");
        }

        var printerDpi = ResolvePrinterDpi(printerSettings, printerName);
        // The page size in points picks the paper; a size within 1 mm of 76 × 130 snaps to exactly
        // that.
        var (paperWidthMillimeters, paperHeightMillimeters) = ResolvePaperSize(pageWidthPoints, pageHeightPoints);
        var paperWidthHundredths = MillimetersToHundredthsOfInch(paperWidthMillimeters);
        var paperHeightHundredths = MillimetersToHundredthsOfInch(paperHeightMillimeters);
        using var pngStream = new MemoryStream(WaybillDocument.RenderPng(pdfContent, printerDpi));
        using var sourceImage = new Bitmap(pngStream);
        // Rendered at the printer's DPI so that, on 76 × 130 mm paper, each canvas pixel lines up
        // with about one printer dot.
        using var printCanvas = CreateSafeCanvas(sourceImage, printerDpi);

        // StandardPrintController prints without showing a progress dialog.
        using var document = new PrintDocument
        {
            DocumentName = jobName,
            PrinterSettings = printerSettings,
            PrintController = new StandardPrintController(),
            OriginAtMargins = false
        };

        document.DefaultPageSettings.Landscape = false;
        // Prints in monochrome.
        document.DefaultPageSettings.Color = false;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // The name text is fixed; the real size comes from the computed hundredths of an inch, so
        // 76 × 130 mm gives 299 × 512.
        document.DefaultPageSettings.PaperSize = new PaperSize(
            $"76 x 130 mm ({printerDpi} DPI)",
            paperWidthHundredths,
            paperHeightHundredths);
        document.PrintPage += (_, args) =>
        {
            DrawLabelPage(args, printCanvas, paperWidthMillimeters, paperHeightMillimeters);
            // Only one page is printed per job.
            args.HasMorePages = false;
        };
        document.Print();
        return printerDpi;
    }

    /// <summary>
    /// 用与打印相同的画布排版生成预览图。
    /// </summary>
    public BitmapSource CreatePrintPreview(byte[] pdfContent, double pageWidthPoints, double pageHeightPoints)
    {
        // Uses the 203 DPI fallback instead of any printer's own resolution.
        using var pngStream = new MemoryStream(WaybillDocument.RenderPng(pdfContent, FallbackDpi));
        using var sourceImage = new Bitmap(pngStream);
        using var printCanvas = CreateSafeCanvas(sourceImage, FallbackDpi);
        using var canvasStream = new MemoryStream();
        printCanvas.Save(canvasStream, ImageFormat.Png);

        using var imageStream = new MemoryStream(canvasStream.ToArray(), writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes during EndInit, so the using streams can be disposed; Freeze allows use
        // from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = imageStream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Tries three sources in order: the default resolution, a DPI number in the queue name, then
    /// the highest supported resolution, and ends at 203 if none is usable.
    /// </summary>
    private static int ResolvePrinterDpi(PrinterSettings settings, string printerName)
    {
        var selectedResolution = settings.DefaultPageSettings.PrinterResolution;
        if (NormalizeDpi(selectedResolution.X, selectedResolution.Y) is { } selectedDpi)
        {
            return selectedDpi;
        }

        // 使用名称标注 DPI 的自定义队列可能把默认分辨率上报为 Draft，这里用名称兜底。
        var labeledDpi = Regex.Match(
            printerName,
            "(?<!\\d)(?<dpi>\\d{3,4})\\s*DPI",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Takes a 3- or 4-digit number before "DPI" that no other digit precedes, so "Label 300
        // DPI" gives 300 and "12300DPI" gives nothing; the value must still be 150 to 1200.
        if (labeledDpi.Success &&
            int.TryParse(labeledDpi.Groups["dpi"].Value, out var parsedDpi) &&
            IsUsableDpi(parsedDpi))
        {
            return parsedDpi;
        }

        var supportedDpi = settings.PrinterResolutions
            .Cast<PrinterResolution>()
            .Select(resolution => NormalizeDpi(resolution.X, resolution.Y))
            .Where(dpi => dpi.HasValue)
            .Select(dpi => dpi!.Value)
            .Distinct()
            .OrderBy(dpi => dpi)
            .ToArray();

        // After the ascending sort, ^1 takes the highest, so supported 203 and 300 give 300.
        return supportedDpi.Length > 0 ? supportedDpi[^1] : FallbackDpi;
    }

    private static int? NormalizeDpi(int horizontal, int vertical)
    {
        // 负值是 Draft、Low、Medium、High 等纸面质量，不能当作设备 DPI。
        if (IsUsableDpi(horizontal) && IsUsableDpi(vertical))
        {
            // When both axes are usable the smaller wins, so 300 × 600 gives 300.
            return Math.Min(horizontal, vertical);
        }

        if (IsUsableDpi(horizontal))
        {
            return horizontal;
        }

        if (IsUsableDpi(vertical))
        {
            return vertical;
        }

        return null;
    }

    /// <summary>
    /// Accepts 150 to 1200 inclusive.
    /// </summary>
    private static bool IsUsableDpi(int dpi) => dpi >= 150 && dpi <= 1200;

    private static Bitmap CreateSafeCanvas(Bitmap source, int printerDpi)
    {
        // At 203 DPI the canvas is 607 × 1039 pixels: 76 and 130 mm are divided by 25.4 mm per
        // inch, multiplied by the DPI and rounded.
        var widthPixels = (int)Math.Round(StandardWidthMillimeters / MillimetersPerInch * printerDpi);
        var heightPixels = (int)Math.Round(StandardHeightMillimeters / MillimetersPerInch * printerDpi);
        var canvas = new Bitmap(widthPixels, heightPixels, PixelFormat.Format24bppRgb);
        canvas.SetResolution(printerDpi, printerDpi);

        using var graphics = Graphics.FromImage(canvas);
        graphics.Clear(Color.White);
        // SourceCopy writes the source pixels over the white background without alpha blending.
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

        var maxWidth = widthPixels * EmbeddedContentScale;
        var maxHeight = heightPixels * EmbeddedContentScale;
        // Fits by width first and drops to the height cap if too tall. An 800 × 1200 source at 203
        // DPI gets 558.44 × 837.66 pixels, under the 955.88 height cap.
        var aspect = (double)source.Width / source.Height;
        var width = maxWidth;
        var height = width / aspect;
        if (height > maxHeight)
        {
            height = maxHeight;
            width = height * aspect;
        }

        // For that example the image sits at x = 24.28 and y = 20.78 pixels.
        var destination = new RectangleF(
            (float)((widthPixels - width) / 2 + widthPixels * EmbeddedHorizontalOffsetScale),
            (float)(heightPixels * EmbeddedTopOffsetScale),
            (float)width,
            (float)height);
        graphics.DrawImage(source, destination);
        return canvas;
    }

    private static void DrawLabelPage(
        PrintPageEventArgs args,
        Bitmap printCanvas,
        double paperWidthMillimeters,
        double paperHeightMillimeters)
    {
        var graphics = args.Graphics ?? throw new InvalidOperationException("打印机没有提供有效的绘图画布。");
        // Clears any earlier transform, then millimetre units let the destination be given
        // directly in paper size.
        graphics.ResetTransform();
        graphics.PageUnit = GraphicsUnit.Millimeter;
        graphics.PageScale = 1;

        var destination = new RectangleF(
            0,
            0,
            (float)paperWidthMillimeters,
            (float)paperHeightMillimeters);
        graphics.Clear(Color.White);
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        // The canvas is stretched to fill the paper rectangle, so on paper other than 76 × 130 mm
        // its proportions follow the paper's.
        graphics.DrawImage(printCanvas, destination);
    }

    private static (double Width, double Height) ResolvePaperSize(double pageWidthPoints, double pageHeightPoints)
    {
        // 216 × 368.5 points become 76.2 × 130.0 mm, within 1 mm of the standard, so exactly 76 ×
        // 130 is returned; anything further off is kept as converted.
        var widthMillimeters = pageWidthPoints / PointsPerInch * MillimetersPerInch;
        var heightMillimeters = pageHeightPoints / PointsPerInch * MillimetersPerInch;
        if (Math.Abs(widthMillimeters - StandardWidthMillimeters) <= 1 &&
            Math.Abs(heightMillimeters - StandardHeightMillimeters) <= 1)
        {
            return (StandardWidthMillimeters, StandardHeightMillimeters);
        }

        return (widthMillimeters, heightMillimeters);
    }

    private static int MillimetersToHundredthsOfInch(double millimeters)
    {
        // Rounds to the nearest hundredth of an inch; 76 mm gives 299 and 130 mm gives 512.
        return (int)Math.Round(millimeters / MillimetersPerInch * 100);
    }
}
