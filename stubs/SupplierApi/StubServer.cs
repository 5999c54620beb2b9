// Stand-in for the supplier API, which can't be had: the routes the program's services call,
// with the envelope {code, message, data} they read. Not the real server.
using System.Text.Json;

namespace SupplierApi;

public static class StubServer
{
    /// <summary>Builds the stand-in; settings TokenLifetimeSeconds and QrLifetimeSeconds shorten lifetimes.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var store = new Store(
            Seed.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")),
            TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenLifetimeSeconds", 43200)),
            TimeSpan.FromSeconds(builder.Configuration.GetValue("QrLifetimeSeconds", 120)));
        var app = builder.Build();

        var api = app.MapGroup("/supplier/api/v1");
        api.MapPost("/auth/printer-login", (LoginBody body) => store.Login(body.Phone, body.Password));
        api.MapPost("/auth/wechat/qr", () => store.CreateQr());
        api.MapPost("/auth/wechat/poll", (PollBody body) => store.Poll(body.TicketId, body.PollSecret));

        // Every other route wants a live bearer token.
        var secured = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var header = http.Request.Headers.Authorization.ToString();
            var account = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? store.Authenticate(header["Bearer ".Length..].Trim())
                : null;
            if (account is null) return Reply.Fail(401, "登录已失效，请重新登录。");
            http.Items[nameof(Account)] = account;
            return await next(context);
        });
        secured.MapGet("/auth/me", (HttpContext http) => Reply.Ok(((Account)http.Items[nameof(Account)]!).User));
        secured.MapGet("/orders", (string? order_no, int? page, int? page_size) =>
            store.ListOrders(order_no ?? "", page ?? 1, page_size ?? 20));
        secured.MapGet("/orders/{id:long}", (long id) => store.GetOrder(id));
        secured.MapGet("/orders/{id:long}/waybill/download", (long id) => store.DownloadWaybill(id));
        secured.MapPost("/orders/{id:long}/waybill/printed", (long id) => store.MarkPrinted(id));
        secured.MapPost("/orders/{id:long}/waybill/reapply", (long id) => store.Reapply(id));
        secured.MapGet("/orders/{id:long}/files", (long id, HttpContext http) =>
            store.ListFiles(id, $"{http.Request.Scheme}://{http.Request.Host}"));
        secured.MapPost("/orders/{id:long}/merge-shelf", (long id, ShelfBody body) => store.CheckIn(id, body.Query));
        secured.MapGet("/shelves/board", () => store.Board());

        // Preview images go out without a token, as the program's media client asks for them.
        app.MapGet("/files/{orderId:long}/{fileId:long}.png", (long orderId, long fileId) => store.FilePreview(orderId, fileId));
        // WeChat is a sign-in service and is not rebuilt: this stub-only call stands for the scan.
        app.MapPost("/stub/wechat/confirm", (ConfirmBody body) => store.Confirm(body.TicketId, body.Phone, body.Approve));
        return app;
    }

    private sealed record LoginBody(string? Phone, string? Password);
    private sealed record PollBody(string? TicketId, string? PollSecret);
    private sealed record ShelfBody(string? Query);
    private sealed record ConfirmBody(string? TicketId, string? Phone, bool Approve);
}

/// <summary>The envelope every reply carries; a failure has a non-zero code and a Chinese message.</summary>
internal static class Reply
{
    public static IResult Ok(object? data) => Results.Json(new { code = 0, message = "ok", data });

    public static IResult Fail(int status, string message) =>
        Results.Json(new { code = status * 100, message, data = (object?)null }, statusCode: status);
}
