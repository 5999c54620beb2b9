/*
 * Declares the asynchronous order operations: fetching shipping labels and preview pages, loading
 * thumbnails, recording or reapplying waybill prints, merge-shelf check-in and reading the shelf
 * board; each accepts an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CloudLabelPrinter.App.Models;

namespace CloudLabelPrinter.App.Services;

public interface IOrderService
{
    /// <summary>
    /// The result may be null, so callers must check it before use.
    /// </summary>
    Task<ElectronicWaybill?> GetShippingLabelAsync(
        string orderNumber,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OrderPreviewPage>> ListOrderPreviewPagesAsync(
        long orderId,
        int quantity,
        CancellationToken cancellationToken = default);

    Task LoadOrderPreviewThumbAsync(
        OrderPreviewImage image,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Yields a WaybillPrintResult carrying the item's print count and print times.
    /// </summary>
    Task<WaybillPrintResult> MarkWaybillPrintedAsync(
        ElectronicWaybill waybill,
        CancellationToken cancellationToken = default);

    Task ReapplyWaybillAsync(
        ElectronicWaybill waybill,
        CancellationToken cancellationToken = default);

    Task<MergeShelfCheckIn> CheckInMergeShelfAsync(
        long orderItemId,
        string scannedQuery,
        CancellationToken cancellationToken = default);

    Task<ShelfBoard> GetShelfBoardAsync(CancellationToken cancellationToken = default);
}
