/*
 * Looks up supplier orders, downloads and renders their electronic waybill, reports prints and
 * reapplications, registers merge-shelf check-ins and builds per-order preview pages, all over
 * HTTP. GetShippingLabelAsync searches the order list, fetches the order detail when the list item
 * has no shipments, downloads the waybill through the retrying SendAsync, renders a preview and
 * derives the tracking number and status it shows. Every API body is read as a code/message/data
 * envelope, and a non-success HTTP status, a non-zero code or missing data becomes a
 * SupplierAuthException. Each request asks for HTTP/1.1 or lower, closes its connection and skips
 * Expect: 100-continue. Preview images are fetched from absolute URLs through a second client that
 * this class gives no base address or authorization header.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CloudLabelPrinter.App.Models;

namespace CloudLabelPrinter.App.Services;

/// <summary>
/// Supplier-side waybill and label service.
///
/// Calls the supplier API endpoints
/// `supplier/api/v1/orders`, `/orders/{id}`, `/orders/{id}/waybill/download`
/// and `/orders/{id}/waybill/printed`.
/// </summary>
public sealed class SupplierWaybillService : IOrderService
{
    /// <summary>
    /// API client with a 120-second timeout, the resolved base address, the bearer token and the
    /// user agent, shared by every supplier API call.
    /// </summary>
    private readonly HttpClient _client;
    /// <summary>
    /// Preview-image client with a shorter 20-second timeout, used only by DownloadPreviewAsync.
    /// </summary>
    private readonly HttpClient _mediaClient;
    /// <summary>
    /// The access token is placed as a Bearer header on every request sent through _client. It is
    /// not checked here, so an empty or expired token only shows up as failed responses.
    /// </summary>
    public SupplierWaybillService(string accessToken)
    {
        _client = SupplierHttp.CreateClient(TimeSpan.FromSeconds(120));
        _client.BaseAddress = new Uri(SupplierHttp.ResolveBaseUrl(), UriKind.Absolute);
        _client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("CloudLabelPrinter/0.3.29");
        _mediaClient = SupplierHttp.CreateClient(TimeSpan.FromSeconds(20));
        _mediaClient.DefaultRequestHeaders.UserAgent.ParseAdd("CloudLabelPrinter/0.3.29");
    }

    /// <summary>
    /// Returns null only when the trimmed number is blank or the search returns no orders. Download
    /// and render failures do not throw. They produce a waybill with empty PDF bytes and an
    /// unavailableReason instead, while a cancellation requested by the caller still propagates.
    /// </summary>
    public async Task<ElectronicWaybill?> GetShippingLabelAsync(string orderNumber, CancellationToken cancellationToken = default)
    {
        // A null orderNumber throws here, before the blank check.
        orderNumber = orderNumber.Trim();
        if (string.IsNullOrWhiteSpace(orderNumber)) return null;

        // Only the first 20 results on page 1 are examined, so an exact match ranked lower by the
        // server is not seen.
        var listPath = $"supplier/api/v1/orders?page=1&page_size=20&order_no={Uri.EscapeDataString(orderNumber)}";
        var listResult = await GetEnvelopeAsync<SupplierOrderList>(listPath, cancellationToken);
        // An exact, case-insensitive match on order number, supplier order number, order tracking
        // number or any shipment's tracking number wins. Otherwise the first listed item is used,
        // so a loose server-side match still yields an order.
        var order = listResult.Items.FirstOrDefault(item =>
                string.Equals(item.OrderNo, orderNumber, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.SupplierOrderNo, orderNumber, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.TrackingNo, orderNumber, StringComparison.OrdinalIgnoreCase)
                || item.Shipments.Any(shipment => string.Equals(shipment.TrackingNo, orderNumber, StringComparison.OrdinalIgnoreCase)))
            ?? listResult.Items.FirstOrDefault();
        if (order is null) return null;

        // List items that already carry shipments are used as the detail. Otherwise the detail
        // endpoint is called, and its failures throw out of this method. The detail drives status
        // and tracking, while order.Id names the download and the result.
        var detail = order.Shipments.Count > 0
            ? order
            : await GetEnvelopeAsync<SupplierOrder>($"supplier/api/v1/orders/{order.Id}", cancellationToken);

        byte[] pdf = Array.Empty<byte>();
        string? unavailableReason = null;
        var fileName = $"waybill-{order.Id}.pdf";
        // 默认 76×130mm 面单尺寸（单位：点）。
        double widthPoints = 215.43307086614175;
        double heightPoints = 368.5039370078741;
        try
        {
            // SendAsync already retries once. When both attempts time out or fail to connect, it
            // throws SupplierAuthException, which the first catch below turns into the reason
            // text.
            using var response = await SendAsync($"supplier/api/v1/orders/{order.Id}/waybill/download", HttpCompletionOption.ResponseContentRead, cancellationToken);
            // The error is thrown only to reach the SupplierAuthException catch, so the API's
            // message becomes unavailableReason rather than escaping to the caller.
            if (!response.IsSuccessStatusCode)
                throw await CreateApiExceptionAsync(response, "电子面单获取失败", cancellationToken);

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            pdf = WaybillDocument.Normalize(bytes);
            // Content that is neither PDF nor previewable is reported through the same catch with
            // the message from WaybillDocument.
            if (!WaybillDocument.IsPdf(pdf) && !WaybillDocument.CanPreview(pdf))
                throw new SupplierAuthException(WaybillDocument.UnsupportedMessage(pdf));

            // The name comes from Content-Disposition when present, otherwise waybill-{id}.pdf.
            fileName = ResolveFileName(response.Content.Headers.ContentDisposition, order.Id);
            if (WaybillDocument.IsPdf(pdf))
            {
                // A page-size read failure leaves the 76×130mm defaults in place. A successful
                // render below overwrites the size again anyway.
                try
                {
                    (widthPoints, heightPoints) = WaybillDocument.GetPageSizePoints(pdf);
                }
                catch
                {
                }
            }
        }
        catch (SupplierAuthException ex)
        {
            // The bytes are cleared so that a partly processed download is never returned together
            // with a reason. A blank exception message falls back to a not-yet-applied message.
            pdf = Array.Empty<byte>();
            unavailableReason = string.IsNullOrWhiteSpace(ex.Message) ? "该订单尚未申请电子面单。" : ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only network errors and timeouts not caused by the caller's token land here. A
            // requested cancellation propagates.
            pdf = Array.Empty<byte>();
            unavailableReason = "电子面单获取失败，请检查网络后重试。";
        }

        System.Windows.Media.Imaging.BitmapSource? waybillImage = null;
        if (pdf.Length > 0)
        {
            try
            {
                // Rasterization runs on the thread pool. The token only stops the work from
                // starting, and a successful render replaces both size values with the rendered
                // ones.
                var rendered = await Task.Run(() => WaybillDocument.RenderPreview(pdf), cancellationToken);
                waybillImage = rendered.Image;
                widthPoints = rendered.WidthPoints;
                heightPoints = rendered.HeightPoints;
            }
            catch (OperationCanceledException)
            {
                // The caller's cancellation must propagate instead of being swallowed as a missing
                // preview by the catch-all below.
                throw;
            }
            catch
            {
                // Keep PDF printing available even if local rasterization fails.
            }
        }

        // Prefers the last shipment with a real, non-cancelled tracking number (see PickShipment).
        var shipment = PickShipment(detail.Shipments);
        // Sources are tried in order: shipment tracking, order tracking, file name, then PDF
        // bytes. The rendered image is read only if all of these give nothing.
        var tracking = FirstTrackingNumber(shipment?.TrackingNo, detail.TrackingNo, fileName, pdf);
        if (string.IsNullOrWhiteSpace(tracking))
            tracking = WaybillDocument.TryReadTrackingFromImage(waybillImage);
        var supplierOrderNumber = detail.SupplierOrderNo?.Trim();
        // The supplier order number is shown when present, otherwise the mall order number.
        var displayOrderNumber = string.IsNullOrWhiteSpace(supplierOrderNumber) ? detail.OrderNo : supplierOrderNumber;
        var shipmentStatus = shipment?.ShipmentStatus?.Trim();
        // The shipment's own status wins, and the order's assignment status is used when there is
        // no shipment or its status is blank.
        var statusCode = string.IsNullOrWhiteSpace(shipmentStatus) ? detail.SupplierAssignmentStatus : shipmentStatus;
        // With no tracking number, the label shows a not-applied text when there is no PDF and a
        // generic waybill text when there is one.
        var printHistory = new WaybillPrintResult(
            detail.Id,
            detail.OrderNo,
            displayOrderNumber,
            string.IsNullOrWhiteSpace(tracking) ? (pdf.Length == 0 ? "未申请" : "电子面单") : tracking,
            LocalizeShipmentStatus(statusCode),
            statusCode,
            shipment?.PrintCount ?? 0,
            shipment?.PrintTimes ?? new List<string>());

        // Adds a hint only when no earlier step set a reason and the status shows an early stage,
        // no shipment, or a shipment without tracking.
        if (pdf.Length == 0 && string.IsNullOrWhiteSpace(unavailableReason) && IsWaybillNotApplied(detail.SupplierAssignmentStatus, shipment))
            unavailableReason = "该订单尚未申请电子面单，请先在供应商后台申请后再查询。";

        // Order preview images start empty here. Quantity comes from the detail, which equals the
        // list item when shipments were already present.
        return new ElectronicWaybill(
            order.Id,
            displayOrderNumber,
            printHistory.TrackingNumber,
            fileName,
            pdf,
            waybillImage,
            Array.Empty<OrderPreviewImage>(),
            widthPoints,
            heightPoints,
            printHistory,
            unavailableReason,
            detail.Quantity);
    }

    /// <summary>
    /// A null or padded scan is sent as a trimmed string, with null becoming "". Errors surface as
    /// SupplierAuthException with shelf-specific messages from PostEnvelopeAsync.
    /// </summary>
    public async Task<MergeShelfCheckIn> CheckInMergeShelfAsync(
        long orderItemId, string scannedQuery, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["query"] = scannedQuery?.Trim() ?? ""
        });
        return await PostEnvelopeAsync<MergeShelfCheckIn>(
            $"supplier/api/v1/orders/{orderItemId}/merge-shelf", body, cancellationToken);
    }

    /// <summary>
    /// Uses the retrying GET path, so a response without data raises the generic order-data
    /// message.
    /// </summary>
    public Task<ShelfBoard> GetShelfBoardAsync(CancellationToken cancellationToken = default) =>
        GetEnvelopeAsync<ShelfBoard>("supplier/api/v1/shelves/board", cancellationToken);

    /// <summary>
    /// The POST is sent once and not retried. Every failure message states that printing itself is
    /// done and only the status report failed.
    /// </summary>
    public async Task<WaybillPrintResult> MarkWaybillPrintedAsync(ElectronicWaybill waybill, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"supplier/api/v1/orders/{waybill.OrderItemId}/waybill/printed")
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        request.Headers.ConnectionClose = true;
        request.Headers.ExpectContinue = false;
        HttpResponseMessage response;
        try
        {
            // A non-success status does not throw here. The body is still parsed below so the
            // API's own message can be shown.
            response = await _client.SendAsync(request, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeouts not caused by the caller's token become a readable error. A caller
            // cancellation propagates unchanged.
            throw new SupplierAuthException("打印完成，但回传后台状态超时。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Security.Authentication.AuthenticationException or IOException)
        {
            throw new SupplierAuthException(
                SupplierHttp.CreateNetworkErrorMessage(ex, "打印完成，但无法连接后台更新订单状态。"));
        }
        // The response is disposed on every path, including each throw inside.
        using (response)
        {
            ApiEnvelope<PrintedWaybillResponse>? result;
            try
            {
                // A non-JSON body, such as a proxy error page, raises JsonException and is
                // reported with the numeric HTTP status.
                result = await response.Content.ReadFromJsonAsync<ApiEnvelope<PrintedWaybillResponse>>(JsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                throw new SupplierAuthException($"打印完成，但后台状态响应异常（HTTP {(int)response.StatusCode}）。");
            }
            // All three checks are needed, because a 2xx response can still carry a non-zero code,
            // and an error status can carry a valid envelope.
            if (!response.IsSuccessStatusCode || result is null || result.Code != 0)
                throw new SupplierAuthException(LocalizeMessage(response.StatusCode, result?.Message), response.StatusCode);
            var data = result.Data ?? throw new SupplierAuthException("后台没有返回打印结果数据。");
            // Maps the response fields onto WaybillPrintResult. A null print-time list becomes an
            // empty list.
            return new WaybillPrintResult(
                data.OrderItemId,
                data.MallOrderNumber,
                data.SupplierOrderNumber,
                data.TrackingNumber,
                data.CurrentStatus,
                data.StatusCode,
                data.PrintCount,
                data.PrintTimes ?? new List<string>());
        }
    }

    /// <summary>重新申请电子面单（POST /waybill/reapply）。</summary>
    public async Task ReapplyWaybillAsync(ElectronicWaybill waybill, CancellationToken cancellationToken = default)
    {
        // Follows the same single-attempt pattern as MarkWaybillPrintedAsync. The data is read as
        // JsonElement so that any shape is accepted, and it is then ignored.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"supplier/api/v1/orders/{waybill.OrderItemId}/waybill/reapply")
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        request.Headers.ConnectionClose = true;
        request.Headers.ExpectContinue = false;
        HttpResponseMessage response;
        try
        {
            response = await _client.SendAsync(request, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SupplierAuthException("重新申请面单超时，请检查网络后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Security.Authentication.AuthenticationException or IOException)
        {
            throw new SupplierAuthException(SupplierHttp.CreateNetworkErrorMessage(ex, "无法连接后台重新申请面单。"));
        }
        using (response)
        {
            ApiEnvelope<JsonElement>? result;
            try
            {
                result = await response.Content.ReadFromJsonAsync<ApiEnvelope<JsonElement>>(JsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                throw new SupplierAuthException($"重新申请面单失败，后台响应异常（HTTP {(int)response.StatusCode}）。");
            }

            // Success means a 2xx status together with code 0. No result value is returned.
            if (!response.IsSuccessStatusCode || result is null || result.Code != 0)
                throw new SupplierAuthException(LocalizeMessage(response.StatusCode, result?.Message), response.StatusCode);
        }
    }

    /// <summary>
    /// Its timeout and error texts refer to shelf check-in, which is the only caller shown. A blank
    /// body is sent as "{}" so the request is still valid JSON.
    /// </summary>
    private async Task<T> PostEnvelopeAsync<T>(string path, string body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            Content = new StringContent(string.IsNullOrWhiteSpace(body) ? "{}" : body, System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.ConnectionClose = true;
        request.Headers.ExpectContinue = false;
        HttpResponseMessage response;
        try
        {
            response = await _client.SendAsync(request, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SupplierAuthException("货架柜登记超时，请检查网络后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Security.Authentication.AuthenticationException or IOException)
        {
            throw new SupplierAuthException(
                SupplierHttp.CreateNetworkErrorMessage(ex, "无法连接后台登记货架柜。"));
        }
        using (response)
        {
            ApiEnvelope<T>? result;
            try
            {
                result = await response.Content.ReadFromJsonAsync<ApiEnvelope<T>>(JsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                throw new SupplierAuthException(
                    $"货架柜登记失败，后台响应异常（HTTP {(int)response.StatusCode}）。", response.StatusCode);
            }
            if (!response.IsSuccessStatusCode || result is null || result.Code != 0)
                throw new SupplierAuthException(LocalizeMessage(response.StatusCode, result?.Message), response.StatusCode);
            // A missing or null data field is treated as failure.
            return result.Data ?? throw new SupplierAuthException("后台没有返回货架柜数据。");
        }
    }

    /// <summary>
    /// Returns the envelope's data only after both the HTTP status and code 0 pass. For a struct T
    /// such as JsonElement, a missing data field is not null but an Undefined element, so the null
    /// check does not fire.
    /// </summary>
    private async Task<T> GetEnvelopeAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(path, HttpCompletionOption.ResponseContentRead, cancellationToken);
        ApiEnvelope<T>? result;
        try
        {
            result = await response.Content.ReadFromJsonAsync<ApiEnvelope<T>>(JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            // Non-JSON bodies are reported with their HTTP status code.
            throw new SupplierAuthException($"后台返回内容异常（HTTP {(int)response.StatusCode}）。");
        }
        if (!response.IsSuccessStatusCode || result is null || result.Code != 0)
            throw new SupplierAuthException(LocalizeMessage(response.StatusCode, result?.Message), response.StatusCode);
        return result.Data ?? throw new SupplierAuthException("后台没有返回订单数据。");
    }

    /// <summary>
    /// 发送 GET 请求，首次超时或网络错误后自动重试一次，并关闭连接复用。
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(string path, HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        // Holds the error from the latest failed attempt. After two failures it is the second
        // failure's message that gets thrown.
        Exception? last = null;
        var attempt = 1;
        while (attempt <= 2)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, path)
                {
                    Version = System.Net.HttpVersion.Version11,
                    VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
                };
                request.Headers.ConnectionClose = true;
                request.Headers.ExpectContinue = false;
                // Any HTTP status is returned as-is, and callers inspect it. Only transport
                // failures and non-caller timeouts lead to another attempt.
                return await _client.SendAsync(request, completion, cancellationToken);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                last = new SupplierAuthException("获取电子面单超时，请检查网络后重试。");
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Security.Authentication.AuthenticationException or IOException)
            {
                last = new SupplierAuthException(
                    SupplierHttp.CreateNetworkErrorMessage(ex, "无法连接电子面单服务，请检查网络后重试。"));
            }
            // Waits 400 ms only between the first and second attempts. The delay honours the
            // caller's token, so cancelling during it throws.
            if (attempt == 1)
                await Task.Delay(400, cancellationToken);
            attempt++;
        }
        throw last ?? new SupplierAuthException("获取电子面单超时，请检查网络后重试。");
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers can throw it. Any read or parse
    /// failure falls back to the given text plus the status, e.g. a 404 gives
    /// "&lt;fallback&gt;（HTTP 404）。".
    /// </summary>
    private static async Task<Exception> CreateApiExceptionAsync(HttpResponseMessage response, string fallback, CancellationToken cancellationToken)
    {
        try
        {
            var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<JsonElement>>(JsonOptions, cancellationToken);
            return new SupplierAuthException(LocalizeMessage(response.StatusCode, envelope?.Message), response.StatusCode);
        }
        catch
        {
            return new SupplierAuthException($"{fallback}（HTTP {(int)response.StatusCode}）。", response.StatusCode);
        }
    }

    /// <summary>
    /// Any failure, including a network error or bad envelope, yields an empty list rather than an
    /// exception. Only files marked ready that have a preview URL and are not PDFs are kept.
    /// </summary>
    public async Task<IReadOnlyList<OrderPreviewPage>> ListOrderPreviewPagesAsync(long orderId, int quantity, CancellationToken cancellationToken = default)
    {
        JsonElement payload;
        try
        {
            payload = await GetEnvelopeAsync<JsonElement>($"supplier/api/v1/orders/{orderId}/files", cancellationToken);
        }
        catch
        {
            return Array.Empty<OrderPreviewPage>();
        }
        var files = ReadOrderFiles(payload)
            .Where(item => string.Equals(item.Status, "ready", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(item.PreviewUrl)
                && !string.Equals(item.FileType, "pdf", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return BuildPreviewPages(files, quantity);
    }

    /// <summary>
    /// Always completes the image, with null when download or decode fails, so it never remains
    /// pending after an error. Cancellation is rethrown and leaves the image uncompleted.
    /// </summary>
    public async Task LoadOrderPreviewThumbAsync(OrderPreviewImage image, CancellationToken cancellationToken = default)
    {
        try
        {
            var bytes = await DownloadPreviewAsync(image.PreviewUrl, cancellationToken);
            // Decoding runs off the calling thread, with 240 passed as the thumbnail size
            // argument.
            var thumb = await Task.Run(() => WaybillDocument.TryDecodeThumb(bytes, 240), cancellationToken);
            image.Complete(thumb);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            image.Complete(null);
        }
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object with an items array. Any other shape,
    /// including an Undefined element from missing data, gives an empty list.
    /// </summary>
    private static List<SupplierOrderFile> ReadOrderFiles(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.Array)
            return JsonSerializer.Deserialize<List<SupplierOrderFile>>(payload, JsonOptions) ?? new List<SupplierOrderFile>();

        if (payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("items", out var items)
            && items.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.Deserialize<List<SupplierOrderFile>>(items, JsonOptions) ?? new List<SupplierOrderFile>();
        }

        return new List<SupplierOrderFile>();
    }

    /// <summary>
    /// The URL is used exactly as given. A non-success status throws through
    /// EnsureSuccessStatusCode, and LoadOrderPreviewThumbAsync turns that into a null thumbnail.
    /// </summary>
    private async Task<byte[]> DownloadPreviewAsync(string url, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        using var response = await _mediaClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Pairs front and back files into sheets ordered by the number in their names, then appends
    /// every other file as its own page. Example: "a-2-front", "a-1-back", "a-1-front", "x" yields
    /// sheet 1 (front and back), sheet 2 (front) and then "x".
    /// </summary>
    private static IReadOnlyList<OrderPreviewPage> BuildPreviewPages(
        IReadOnlyList<SupplierOrderFile> files,
        int quantity)
    {
        var others = new List<SupplierOrderFile>();
        // The SortedDictionary keeps sheets in ascending position order regardless of the order in
        // which files are listed.
        var sides = new SortedDictionary<int, (SupplierOrderFile? Front, SupplierOrderFile? Back)>();
        var anon = 0;

        foreach (var file in files)
        {
            var side = PreviewSideKey(file);
            if (side is not ("front" or "back"))
            {
                others.Add(file);
                continue;
            }

            var position = PreviewPosition(file.FileName);
            // Files without a position each take their own sheet after the numbered ones, in
            // listed order.
            if (position == int.MaxValue)
                position = int.MaxValue - files.Count + ++anon;

            // A missing key leaves sheet as (null, null). A second file with the same side and
            // position replaces the first one.
            sides.TryGetValue(position, out var sheet);
            sides[position] = side == "front" ? (file, sheet.Back) : (sheet.Front, file);
        }

        // Each sheet's copies are the larger of its two sides' print_copies, with a minimum of 1.
        var orderedSheets = sides
            .Select(entry => (
                entry.Value.Front,
                entry.Value.Back,
                Copies: Math.Max(1, Math.Max(entry.Value.Front?.PrintCopies ?? 0, entry.Value.Back?.PrintCopies ?? 0))))
            .ToList();

        var declaredCopies = orderedSheets.Sum(sheet => sheet.Copies);
        // Quantity is spread only when every sheet declares exactly one copy and quantity exceeds
        // the sheet count. For example, 1 sheet with quantity 5 gives 5 copies, and 2 sheets with
        // quantity 6 give 3 copies each. With 2 sheets and quantity 5 the copies stay unchanged,
        // because 5 is not a multiple of 2.
        if (quantity > orderedSheets.Count && declaredCopies == orderedSheets.Count && orderedSheets.Count > 0)
        {
            if (orderedSheets.Count == 1)
            {
                orderedSheets[0] = (orderedSheets[0].Front, orderedSheets[0].Back, quantity);
            }
            else if (quantity % orderedSheets.Count == 0)
            {
                var repeat = quantity / orderedSheets.Count;
                orderedSheets = orderedSheets
                    .Select(sheet => (sheet.Front, sheet.Back, sheet.Copies * repeat))
                    .ToList();
            }
        }

        var pages = new List<OrderPreviewPage>();
        foreach (var sheet in orderedSheets)
        {
            var images = new List<OrderPreviewImage>();
            if (sheet.Front is not null)
                images.Add(new OrderPreviewImage("正面", "front", sheet.Front.PreviewUrl.Trim()));
            if (sheet.Back is not null)
                images.Add(new OrderPreviewImage("反面", "back", sheet.Back.PreviewUrl.Trim()));
            if (images.Count == 0)
                continue;

            // Page numbers run from 1 without gaps, across both sheets and the other files that
            // follow.
            pages.Add(new OrderPreviewPage(pages.Count + 1, sheet.Copies, images));
        }

        // Other files are not scaled by quantity. Each prints its own print_copies, with a minimum
        // of 1.
        foreach (var file in others)
        {
            pages.Add(new OrderPreviewPage(
                pages.Count + 1,
                Math.Max(1, file.PrintCopies),
                new[] { new OrderPreviewImage("其他", "other", file.PreviewUrl.Trim()) }));
        }

        return pages;
    }

    /// <summary>
    /// An explicit front or back file_type wins. Otherwise the side comes from a "-N-front" or
    /// "-N-back" name suffix, and anything else counts as "other".
    /// </summary>
    private static string PreviewSideKey(SupplierOrderFile file)
    {
        var fileType = file.FileType?.Trim().ToLowerInvariant();
        if (fileType is "front" or "back")
            return fileType;

        var match = ProductionSideName.Match(file.FileName ?? "");
        return match.Success ? match.Groups[2].Value.ToLowerInvariant() : "other";
    }

    /// <summary>
    /// "card-3-Front.jpg" gives 3. Names without the suffix, or with digits too large for int, give
    /// int.MaxValue, which marks the file as unnumbered.
    /// </summary>
    private static int PreviewPosition(string? fileName)
    {
        var match = ProductionSideName.Match(fileName ?? "");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var value))
            return int.MaxValue;
        return value;
    }

    /// <summary>
    /// Picks the last shipment that has a real tracking number and is not cancelled. Otherwise it
    /// falls back to the last shipment, and returns null for an empty list.
    /// </summary>
    private static SupplierShipment? PickShipment(IReadOnlyList<SupplierShipment> shipments) =>
        shipments.LastOrDefault(item =>
            WaybillDocument.IsRealTrackingNumber(item.TrackingNo)
            && !string.Equals(item.ShipmentStatus, "cancelled", StringComparison.OrdinalIgnoreCase))
        ?? shipments.LastOrDefault();

    /// <summary>
    /// For each value, normalization is tried before extraction, and the first non-blank result
    /// wins. Null values are passed straight to both helpers.
    /// </summary>
    private static string? FirstTrackingNumber(params string?[] values)
    {
        foreach (var value in values)
        {
            var number = WaybillDocument.NormalizeTracking(value) ?? WaybillDocument.TryExtractTracking(value);
            if (!string.IsNullOrWhiteSpace(number))
                return number;
        }
        return null;
    }

    /// <summary>
    /// The PDF bytes are scanned only when none of the three strings yields a number.
    /// </summary>
    private static string? FirstTrackingNumber(string? shipmentTracking, string? orderTracking, string? fileName, byte[] pdf) =>
        FirstTrackingNumber(shipmentTracking, orderTracking, fileName) ?? WaybillDocument.TryExtractTracking(pdf);

    /// <summary>
    /// True for the early statuses, for no shipment, or for a shipment without a tracking number.
    /// An existing shipment's status is used even when blank, so the assignment status counts only
    /// when there is no shipment.
    /// </summary>
    private static bool IsWaybillNotApplied(string? assignmentStatus, SupplierShipment? shipment)
    {
        var status = (shipment?.ShipmentStatus ?? assignmentStatus)?.Trim();
        return status is "assigned" or "accepted" or "pending_pack" || shipment is null || string.IsNullOrWhiteSpace(shipment.TrackingNo);
    }

    /// <summary>
    /// Known codes map to display text, and unknown non-blank codes pass through trimmed. Null,
    /// empty or whitespace-only codes get the default label.
    /// </summary>
    private static string LocalizeShipmentStatus(string? status) =>
        status?.Trim() switch
        {
            "assigned" => "待接单",
            "accepted" => "待制作",
            "pending_pack" => "待申请面单",
            "waybill_applied" => "已申请运单号",
            "e_waybill_applied" or "pending_pickup" => "已打单待揽收",
            "picked_up" => "已揽件",
            "shipped" => "已发货",
            "received" => "已收货",
            "cancelled" => "已取消运单号",
            "exception" => "物流异常",
            "report_failed" => "报单失败",
            { Length: > 0 } value => value,
            _ => "待处理"
        };

    /// <summary>
    /// The RFC 5987 FileNameStar is preferred over FileName, and surrounding quotes are stripped.
    /// Without either, the name falls back to waybill-{id}.pdf.
    /// </summary>
    private static string ResolveFileName(System.Net.Http.Headers.ContentDispositionHeaderValue? disposition, long id)
    {
        var name = disposition?.FileNameStar ?? disposition?.FileName;
        if (!string.IsNullOrWhiteSpace(name))
            return name.Trim('"');
        return $"waybill-{id}.pdf";
    }

    private static string LocalizeMessage(System.Net.HttpStatusCode status, string? message) =>
        BackendMessageLocalizer.Localize(status, message, "请求失败");

    /// <summary>
    /// Web defaults make property matching case-insensitive. The explicit JsonPropertyName
    /// attributes still set the expected names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// "order-12-back.png" gives group 1 "12" and group 2 "back". The match is anchored at the end,
    /// the extension is optional, and the side is matched case-insensitively.
    /// </summary>
    private static readonly Regex ProductionSideName = new(
        @"-(\d+)-(front|back)(?:\.[^.]+)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The response wrapper shared by all endpoints: code 0 means success, and message carries the
    /// server's error text.
    /// </summary>
    private sealed record ApiEnvelope<T>(
        [property: JsonPropertyName("code")] int Code,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("data")] T? Data);

    private sealed class SupplierOrderList
    {
        [JsonPropertyName("items")]
        public List<SupplierOrder> Items { get; set; } = new();
    }
    /// <summary>
    /// Shared by the list and detail endpoints. An absent shipments array deserializes to an empty
    /// list, which triggers the detail fetch.
    /// </summary>
    private sealed class SupplierOrder
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("order_no")]
        public string OrderNo { get; set; } = "";
        [JsonPropertyName("supplier_order_no")]
        public string? SupplierOrderNo { get; set; }
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }
        [JsonPropertyName("supplier_assignment_status")]
        public string SupplierAssignmentStatus { get; set; } = "";
        [JsonPropertyName("tracking_no")]
        public string? TrackingNo { get; set; }
        [JsonPropertyName("shipments")]
        public List<SupplierShipment> Shipments { get; set; } = new();
    }

    private sealed class SupplierShipment
    {
        [JsonPropertyName("tracking_no")]
        public string? TrackingNo { get; set; }
        [JsonPropertyName("print_count")]
        public int PrintCount { get; set; }
        [JsonPropertyName("shipment_status")]
        public string ShipmentStatus { get; set; } = "";
        [JsonPropertyName("print_times")]
        public List<string> PrintTimes { get; set; } = new();
    }

    /// <summary>
    /// The printed endpoint returns its fields under Chinese JSON keys, which these attributes map
    /// to English properties.
    /// </summary>
    private sealed class PrintedWaybillResponse
    {
        [JsonPropertyName("订单行ID")]
        public long OrderItemId { get; set; }
        [JsonPropertyName("商城订单号")]
        public string MallOrderNumber { get; set; } = "";
        [JsonPropertyName("供应商订单号")]
        public string SupplierOrderNumber { get; set; } = "";
        [JsonPropertyName("运单号")]
        public string TrackingNumber { get; set; } = "";
        [JsonPropertyName("当前状态")]
        public string CurrentStatus { get; set; } = "";
        [JsonPropertyName("状态码")]
        public string StatusCode { get; set; } = "";
        [JsonPropertyName("打印次数")]
        public int PrintCount { get; set; }
        [JsonPropertyName("打印时间列表")]
        public List<string>? PrintTimes { get; set; }
    }

    /// <summary>
    /// Status, preview_url and file_type decide whether ListOrderPreviewPagesAsync keeps a file.
    /// Print_copies feeds the per-page copy count.
    /// </summary>
    private sealed class SupplierOrderFile
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("file_name")]
        public string FileName { get; set; } = "";
        [JsonPropertyName("file_type")]
        public string FileType { get; set; } = "";
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";
        [JsonPropertyName("preview_url")]
        public string PreviewUrl { get; set; } = "";
        [JsonPropertyName("print_copies")]
        public int PrintCopies { get; set; }
    }
}
