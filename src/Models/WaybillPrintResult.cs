/*
 * Immutable record of an order item's order numbers, tracking number, status, print count and
 * print times.
 */
using System.Collections.Generic;

namespace CloudLabelPrinter.App.Models;

public sealed record WaybillPrintResult(
    long OrderItemId,
    string MallOrderNumber,
    string SupplierOrderNumber,
    string TrackingNumber,
    string CurrentStatus,
    string StatusCode,
    int PrintCount,
    IReadOnlyList<string> PrintTimes);
