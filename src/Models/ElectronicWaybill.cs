/*
 * Immutable record holding one printable waybill: its PDF bytes, rendered image, order preview
 * images, page size in points and print outcome.
 */
using System.Windows.Media.Imaging;

namespace CloudLabelPrinter.App.Models;

public sealed record ElectronicWaybill(
    long OrderItemId,
    string OrderNumber,
    string TrackingNumber,
    string FileName,
    byte[] PdfContent,
    BitmapSource WaybillImage,
    IReadOnlyList<OrderPreviewImage> OrderImages,
    double PageWidthPoints,
    double PageHeightPoints,
    WaybillPrintResult PrintResult,
    string? UnavailableReason = null,
    int Quantity = 0);
