// Stand-in for the supplier API, which can't be had: its in-memory state (accounts, sessions,
// WeChat tickets, orders and their waybills, the merge shelf) and the rules the real server applies.
using System.Security.Cryptography;
using System.Text.Json;
using QRCoder;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SupplierApi;

internal sealed class Store(Seed seed, TimeSpan tokenLifetime, TimeSpan qrLifetime)
{
    // 76×130 mm in PDF points.
    private const double LabelWidthPoints = 76 / 25.4 * 72;
    private const double LabelHeightPoints = 130 / 25.4 * 72;

    private readonly object _gate = new();
    private readonly Dictionary<string, (Account Account, DateTimeOffset ExpiresAt)> _sessions = new();
    private readonly Dictionary<string, Ticket> _tickets = new();
    private readonly Dictionary<string, string> _slotOfGroup = new();
    private readonly HashSet<long> _arrived = new();
    private long _nextTracking = 900000000001;

    public IResult Login(string? phone, string? password)
    {
        if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(password))
            return Reply.Fail(400, "请填写手机号和密码。");
        var account = seed.Accounts.FirstOrDefault(item => item.Phone == phone.Trim());
        if (account is null || account.Password != password)
            return Reply.Fail(400, "手机号或密码错误。");
        if (account.SmsRequired)
            return Reply.Ok(new { sms_required = true, access_token = (string?)null, expires_in = 0, user = (object?)null });
        return Reply.Ok(new { sms_required = false, access_token = IssueToken(account), expires_in = (long)tokenLifetime.TotalSeconds, user = account.User });
    }

    public Account? Authenticate(string token)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(token, out var session)) return null;
            if (session.ExpiresAt > DateTimeOffset.UtcNow) return session.Account;
            _sessions.Remove(token);
            return null;
        }
    }

    public IResult CreateQr()
    {
        var ticket = new Ticket(NewSecret(), NewSecret(), DateTimeOffset.UtcNow + qrLifetime);
        lock (_gate) _tickets[ticket.Id] = ticket;
        var png = PngByteQRCodeHelper.GetQRCode("cloud-label-printer-login:" + ticket.Id, QRCodeGenerator.ECCLevel.M, 8);
        return Reply.Ok(new
        {
            ticket_id = ticket.Id,
            poll_secret = ticket.Secret,
            expires_in = (int)qrLifetime.TotalSeconds,
            image = "data:image/png;base64," + Convert.ToBase64String(png)
        });
    }

    public IResult Poll(string? ticketId, string? pollSecret)
    {
        lock (_gate)
        {
            if (ticketId is null || !_tickets.TryGetValue(ticketId, out var ticket))
                return Reply.Fail(404, "二维码不存在，请刷新后重试。");
            if (ticket.Secret != pollSecret)
                return Reply.Fail(403, "二维码校验失败，请刷新后重试。");
            if (ticket.Status == "pending" && ticket.ExpiresAt <= DateTimeOffset.UtcNow)
                ticket.Status = "expired";
            return ticket.Status switch
            {
                "confirmed" => Reply.Ok(new
                {
                    status = "confirmed",
                    message = "登录成功",
                    access_token = ticket.Token,
                    expires_in = (long)tokenLifetime.TotalSeconds,
                    user = ticket.Account!.User
                }),
                "rejected" => Reply.Ok(new { status = "rejected", message = "已在微信上取消登录，请刷新二维码" }),
                "expired" => Reply.Ok(new { status = "expired", message = "二维码已失效，请刷新后再扫" }),
                _ => Reply.Ok(new { status = "pending", message = "等待微信扫码授权" })
            };
        }
    }

    /// <summary>Stands for a scan in WeChat: confirms or rejects a pending ticket for a seeded account.</summary>
    public IResult Confirm(string? ticketId, string? phone, bool approve)
    {
        var account = seed.Accounts.FirstOrDefault(item => item.Phone == phone);
        if (account is null) return Reply.Fail(404, "账号不存在。");
        lock (_gate)
        {
            if (ticketId is null || !_tickets.TryGetValue(ticketId, out var ticket)
                || ticket.Status != "pending" || ticket.ExpiresAt <= DateTimeOffset.UtcNow)
                return Reply.Fail(409, "二维码已失效或已处理。");
            ticket.Status = approve ? "confirmed" : "rejected";
            if (approve)
            {
                ticket.Account = account;
                ticket.Token = IssueToken(account);
            }
            return Reply.Ok(new { status = ticket.Status });
        }
    }

    public IResult ListOrders(string text, int page, int pageSize)
    {
        lock (_gate)
        {
            var matches = seed.Orders.Where(order =>
                    order.OrderNo.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || order.SupplierOrderNo.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || order.Shipments.Any(item => item.TrackingNo.Contains(text, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            pageSize = Math.Clamp(pageSize, 1, 100);
            var items = matches.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize).Select(View).ToList();
            return Reply.Ok(new { items, total = matches.Count, page, page_size = pageSize });
        }
    }

    public IResult GetOrder(long id)
    {
        lock (_gate) return Find(id) is { } order ? Reply.Ok(View(order)) : NoOrder();
    }

    /// <summary>A one-page 76×130 mm label carrying the current tracking number as text.</summary>
    public IResult DownloadWaybill(long id)
    {
        string trackingNo, orderNo, productName;
        lock (_gate)
        {
            if (Find(id) is not { } order) return NoOrder();
            if (Current(order) is not { } shipment) return Reply.Fail(400, "该订单尚未申请电子面单。");
            (trackingNo, orderNo, productName) = (shipment.TrackingNo, order.OrderNo, order.ProductName);
        }

        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(LabelWidthPoints, LabelHeightPoints);
        page.DrawRectangle(new PdfPoint(8, 8), LabelWidthPoints - 16, LabelHeightPoints - 16);
        page.AddText("STUB WAYBILL", 10, new PdfPoint(16, LabelHeightPoints - 32), font);
        page.AddText(trackingNo, 18, new PdfPoint(16, LabelHeightPoints - 64), font);
        page.AddText("Order " + orderNo, 9, new PdfPoint(16, LabelHeightPoints - 84), font);
        page.AddText(productName.All(char.IsAscii) ? productName : "", 9, new PdfPoint(16, LabelHeightPoints - 98), font);
        return Results.File(builder.Build(), "application/pdf", trackingNo + ".pdf");
    }

    public IResult MarkPrinted(long id)
    {
        lock (_gate)
        {
            if (Find(id) is not { } order) return NoOrder();
            if (Current(order) is not { } shipment) return Reply.Fail(400, "该订单尚未申请电子面单，无法登记打印。");
            shipment.PrintCount++;
            shipment.PrintTimes.Add(DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss"));
            shipment.ShipmentStatus = "pending_pickup";
            return Reply.Ok(new Dictionary<string, object>
            {
                ["订单行ID"] = order.Id,
                ["商城订单号"] = order.OrderNo,
                ["供应商订单号"] = order.SupplierOrderNo,
                ["运单号"] = shipment.TrackingNo,
                ["当前状态"] = "已打单待揽收",
                ["状态码"] = shipment.ShipmentStatus,
                ["打印次数"] = shipment.PrintCount,
                ["打印时间列表"] = shipment.PrintTimes.ToList()
            });
        }
    }

    /// <summary>Cancels the current shipment and issues a new one under a new tracking number.</summary>
    public IResult Reapply(long id)
    {
        lock (_gate)
        {
            if (Find(id) is not { } order) return NoOrder();
            if (Current(order) is not { } shipment) return Reply.Fail(400, "该订单尚未申请电子面单，请先在供应商后台申请。");
            shipment.ShipmentStatus = "cancelled";
            var next = new Shipment { TrackingNo = $"SF{_nextTracking++:D12}", ShipmentStatus = "waybill_applied" };
            order.Shipments.Add(next);
            return Reply.Ok(new { tracking_no = next.TrackingNo });
        }
    }

    public IResult ListFiles(long id, string baseUrl)
    {
        lock (_gate)
        {
            if (Find(id) is not { } order) return NoOrder();
            return Reply.Ok(new
            {
                items = order.Files.Select(file => new
                {
                    id = file.Id,
                    file_name = file.FileName,
                    file_type = file.FileType,
                    status = file.Status,
                    preview_url = $"{baseUrl}/files/{order.Id}/{file.Id}.png",
                    print_copies = file.PrintCopies
                })
            });
        }
    }

    public IResult FilePreview(long orderId, long fileId)
    {
        string fileName;
        lock (_gate)
        {
            if (Find(orderId)?.Files.FirstOrDefault(item => item.Id == fileId) is not { } file)
                return Results.NotFound();
            fileName = file.FileName;
        }
        return Results.File(PngByteQRCodeHelper.GetQRCode(fileName, QRCodeGenerator.ECCLevel.L, 6), "image/png");
    }

    /// <summary>
    /// Orders of one merge group share a slot, taken when the first piece arrives; the group holds
    /// until every piece has arrived and is ready then.
    /// </summary>
    public IResult CheckIn(long id, string? query)
    {
        lock (_gate)
        {
            if (Find(id) is not { } order) return NoOrder();
            if (string.IsNullOrEmpty(order.MergeGroup)) return Reply.Ok(new { applies = false });
            if (!_slotOfGroup.TryGetValue(order.MergeGroup, out var slot))
            {
                slot = seed.Slots.FirstOrDefault(code => !_slotOfGroup.ContainsValue(code));
                if (slot is null) return Reply.Fail(409, "合单货架已满，请先取出已到齐的货件。");
                _slotOfGroup[order.MergeGroup] = slot;
            }

            var reentry = !_arrived.Add(order.Id);
            var group = Group(order.MergeGroup);
            var arrived = group.Count(item => _arrived.Contains(item.Id));
            return Reply.Ok(new
            {
                applies = true,
                ready = arrived == group.Count,
                holding = arrived < group.Count,
                reentry_required = reentry,
                slot_code = slot,
                expected_count = group.Count,
                arrived_count = arrived,
                orders = group.Select(item => ShelfOrder(item, item.Id == order.Id))
            });
        }
    }

    public IResult Board()
    {
        lock (_gate)
        {
            var slots = seed.Slots.Select(code =>
            {
                var groupName = _slotOfGroup.FirstOrDefault(entry => entry.Value == code).Key;
                if (groupName is null)
                    return new { slot_code = code, state = "available", state_label = "空闲", progress = "", orders = new List<object>() };
                var group = Group(groupName);
                var arrived = group.Count(item => _arrived.Contains(item.Id));
                var ready = arrived == group.Count;
                return new
                {
                    slot_code = code,
                    state = ready ? "ready" : "holding",
                    state_label = ready ? "已到齐" : "等待到齐",
                    progress = $"{arrived}/{group.Count}",
                    orders = group.Select(item => ShelfOrder(item, false)).ToList()
                };
            }).ToList();
            return Reply.Ok(new
            {
                slot_total = slots.Count,
                available_count = slots.Count(slot => slot.state == "available"),
                holding_count = slots.Count(slot => slot.state == "holding"),
                ready_count = slots.Count(slot => slot.state == "ready"),
                slots
            });
        }
    }

    private string IssueToken(Account account)
    {
        var token = NewSecret();
        lock (_gate) _sessions[token] = (account, DateTimeOffset.UtcNow + tokenLifetime);
        return token;
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private Order? Find(long id) => seed.Orders.FirstOrDefault(order => order.Id == id);

    private List<Order> Group(string name) => seed.Orders.Where(order => order.MergeGroup == name).ToList();

    private static IResult NoOrder() => Reply.Fail(404, "订单不存在。");

    /// <summary>The last shipment with a tracking number that is not cancelled.</summary>
    private static Shipment? Current(Order order) =>
        order.Shipments.LastOrDefault(item => item.TrackingNo.Length > 0 && item.ShipmentStatus != "cancelled");

    private static object View(Order order) => new
    {
        id = order.Id,
        order_no = order.OrderNo,
        supplier_order_no = order.SupplierOrderNo,
        quantity = order.Quantity,
        supplier_assignment_status = order.SupplierAssignmentStatus,
        tracking_no = Current(order)?.TrackingNo,
        shipments = order.Shipments
    };

    private object ShelfOrder(Order order, bool current)
    {
        var arrived = _arrived.Contains(order.Id);
        return new
        {
            order_item_id = order.Id,
            order_no = order.OrderNo,
            supplier_order_no = order.SupplierOrderNo,
            product_name = order.ProductName,
            arrived,
            current,
            status_label = arrived ? "已到" : "未到"
        };
    }

    private sealed class Ticket(string id, string secret, DateTimeOffset expiresAt)
    {
        public string Id { get; } = id;
        public string Secret { get; } = secret;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public string Status { get; set; } = "pending";
        public Account? Account { get; set; }
        public string? Token { get; set; }
    }
}
