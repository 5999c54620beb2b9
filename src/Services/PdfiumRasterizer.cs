/*
 * Renders a PDF's first page into a GDI+ bitmap, or reads a page's size in points, through
 * PDFium's native exports. Both public methods share one path: take the lock, load the library
 * once, pin the byte array and open it as a document, then close the document and unpin in a
 * `finally`. The single lock guards the one-time initialization flag and keeps all PDFium calls
 * from running at the same time. The nested `Native` class declares the imported entry points, and
 * `EnsureLoaded` binds them to the DLL beside the executable.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace CloudLabelPrinter.App.Services;

internal static class PdfiumRasterizer
{
    /// <summary>
    /// PDFium's BGRA bitmap format code, whose byte order matches GDI+ `Format32bppArgb` in memory.
    /// </summary>
    private const int BitmapFormatBgra = 4;
    /// <summary>
    /// Flag telling PDFium to draw annotations as well as page content.
    /// </summary>
    private const int RenderAnnot = 1;
    /// <summary>
    /// Flag telling PDFium to render in print mode.
    /// </summary>
    private const int RenderPrinting = 1 << 11;

    /// <summary>
    /// Every public entry holds this lock, so `_initialized` is only read and written under it and
    /// needs no volatile access.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _initialized;

    /// <summary>
    /// Returns the page size in PDF points (1/72 inch) without loading the page. A bad index or an
    /// unreadable PDF throws `InvalidOperationException` through `ReadPageSize` or `OpenDocument`.
    /// </summary>
    public static SizeF GetPageSizePoints(byte[] pdf, int page = 0)
    {
        lock (Gate)
        {
            EnsureLoaded();
            var document = OpenDocument(pdf, out var pin);
            try
            {
                var (width, height) = ReadPageSize(document, page);
                return new SizeF((float)width, (float)height);
            }
            finally
            {
                // The document is closed before the pin is freed, because PDFium reads the pinned
                // buffer until it is closed.
                Native.FPDF_CloseDocument(document);
                pin.Free();
            }
        }
    }

    /// <summary>
    /// Renders the first page at the given DPI onto a white 32-bit bitmap; the caller owns the
    /// returned bitmap.
    /// </summary>
    public static Bitmap RenderBitmap(byte[] pdf, int dpi)
    {
        lock (Gate)
        {
            EnsureLoaded();
            var document = OpenDocument(pdf, out var pin);
            // Handles start at zero so the `finally` block can tell which resources were actually
            // created when a step throws.
            var page = nint.Zero;
            var pdfBitmap = nint.Zero;
            Bitmap? bitmap = null;
            BitmapData? pixels = null;
            var rendered = false;
            try
            {
                var (width, height) = ReadPageSize(document, 0);
                page = Native.FPDF_LoadPage(document, 0);
                if (page == nint.Zero)
                    throw new InvalidOperationException("无法读取电子面单 PDF 页面。");

                // Points become pixels as points / 72 × dpi. A 288×432 pt (4×6 in) page at 203 dpi
                // gives 812×1218. `Math.Max(1, …)` keeps a tiny page or a dpi of zero or less from
                // asking GDI+ for a zero-size bitmap.
                var pixelWidth = Math.Max(1, (int)Math.Round(width / 72d * dpi));
                var pixelHeight = Math.Max(1, (int)Math.Round(height / 72d * dpi));
                bitmap = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format32bppArgb);
                bitmap.SetResolution(dpi, dpi);
                // PDFium draws straight into the locked GDI+ pixels; BGRA matches Format32bppArgb.
                pixels = bitmap.LockBits(new Rectangle(0, 0, pixelWidth, pixelHeight), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                // The PDFium bitmap wraps the locked GDI+ buffer with its stride instead of owning
                // memory, so it must be destroyed before `UnlockBits`.
                pdfBitmap = Native.FPDFBitmap_CreateEx(pixelWidth, pixelHeight, BitmapFormatBgra, pixels.Scan0, pixels.Stride);
                if (pdfBitmap == nint.Zero)
                    throw new InvalidOperationException("无法创建电子面单渲染画布。");
                // Opaque white fill so areas the page leaves transparent come out white instead of
                // transparent black.
                Native.FPDFBitmap_FillRect(pdfBitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFF);
                // Rotation 0 draws the page upright, scaled to the full bitmap.
                Native.FPDF_RenderPageBitmap(pdfBitmap, page, 0, 0, pixelWidth, pixelHeight, 0, RenderAnnot | RenderPrinting);
                rendered = true;
                return bitmap;
            }
            finally
            {
                // Everything native is released on both paths; the bitmap is kept only when the
                // render finished.
                if (pdfBitmap != nint.Zero) Native.FPDFBitmap_Destroy(pdfBitmap);
                // Unlocking after the PDFium bitmap is gone leaves no native object pointing at
                // released pixels.
                if (pixels is not null) bitmap!.UnlockBits(pixels);
                if (!rendered) bitmap?.Dispose();
                if (page != nint.Zero) Native.FPDF_ClosePage(page);
                Native.FPDF_CloseDocument(document);
                pin.Free();
            }
        }
    }

    /// <summary>
    /// `FPDF_GetPageSizeByIndex` returns zero on failure, such as an index past the last page.
    /// Non-positive sizes are rejected too, so the pixel math always starts from positive
    /// dimensions.
    /// </summary>
    private static (double Width, double Height) ReadPageSize(nint document, int page)
    {
        if (Native.FPDF_GetPageSizeByIndex(document, page, out var width, out var height) == 0
            || width <= 0 || height <= 0)
            throw new InvalidOperationException("无法读取 PDF 页面尺寸。");
        return (width, height);
    }

    private static nint OpenDocument(byte[] pdf, out GCHandle pin)
    {
        // PDFium reads the buffer until the document is closed, so the array stays pinned until
        // the caller frees the handle after FPDF_CloseDocument.
        pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        // A null password means password-protected documents fail here and throw.
        var document = Native.FPDF_LoadMemDocument(pdf, pdf.Length, null);
        if (document == nint.Zero)
        {
            // The caller never receives a handle on failure, so the pin is released here.
            pin.Free();
            throw new InvalidOperationException("无法打开电子面单 PDF。");
        }
        return document;
    }

    private static void EnsureLoaded()
    {
        // The flag is set only after `FPDF_InitLibrary` succeeds, so a failed load is retried on
        // the next call.
        if (_initialized) return;

        var path = Path.Combine(AppContext.BaseDirectory, "pdfium.dll");
        if (!File.Exists(path))
            throw new DllNotFoundException("未找到 pdfium.dll，请重新安装打印助手。");

        try
        {
            // Maps the import name "pdfium" to the file next to the app. Any other name returns
            // zero and falls back to default probing. `SetDllImportResolver` throws
            // `InvalidOperationException` if the assembly already has a resolver.
            NativeLibrary.SetDllImportResolver(typeof(PdfiumRasterizer).Assembly, (name, _, _) =>
            {
                if (name.Equals("pdfium", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("pdfium.dll", StringComparison.OrdinalIgnoreCase))
                {
                    if (NativeLibrary.TryLoad(path, out var handle))
                        return handle;
                }
                return nint.Zero;
            });
        }
        catch (InvalidOperationException)
        {
            // 首次真正 DllImport 前已解析过库名，改为显式二次加载作为保险。
        }

        // Loading by full path here surfaces a missing dependency as a clear error before the
        // first native call.
        if (!NativeLibrary.TryLoad(path, out _))
            throw new DllNotFoundException("无法加载 pdfium.dll，请确认已安装 Visual C++ 运行库。");

        Native.FPDF_InitLibrary();
        _initialized = true;
    }

    /// <summary>
    /// Every import uses cdecl and the name "pdfium", which the resolver set up in `EnsureLoaded`
    /// redirects.
    /// </summary>
    private static class Native
    {
        private const string Dll = "pdfium";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_InitLibrary();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint FPDF_LoadMemDocument(
            byte[] data_buf, int size,
            [MarshalAs(UnmanagedType.LPStr)] string? password);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_CloseDocument(nint document);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint FPDF_LoadPage(nint document, int page_index);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_ClosePage(nint page);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_GetPageSizeByIndex(
            nint document, int page_index, out double width, out double height);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint FPDFBitmap_CreateEx(
            int width, int height, int format, nint first_scan, int stride);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFBitmap_FillRect(
            nint bitmap, int left, int top, int width, int height, uint color);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_RenderPageBitmap(
            nint bitmap, nint page, int start_x, int start_y,
            int size_x, int size_y, int rotate, int flags);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFBitmap_Destroy(nint bitmap);
    }
}
