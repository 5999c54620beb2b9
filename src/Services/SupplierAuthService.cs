/*
 * Handles the supplier-side login calls over HTTP: phone and password login, creating and polling
 * a WeChat QR login ticket, and fetching the current account with an existing token. Each public
 * method goes through SendAsync, which builds a fresh request on the one HttpClient created in the
 * constructor, and then through ReadEnvelopeAsync, which unwraps the {code, message, data}
 * envelope. Timeouts, network failures, malformed JSON, error codes and missing data all surface
 * as SupplierAuthException. Successful logins become a SupplierLoginSession whose expiry is
 * computed locally as UtcNow plus the returned expires_in seconds.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CloudLabelPrinter.App.Models;

namespace CloudLabelPrinter.App.Services;

/// <summary>
/// 登录服务：请求 API 服务拿到 access_token 和账号信息。
/// 使用独立的 HttpClient，认证用的客户端不带设备 Key。
/// </summary>
public sealed class SupplierAuthService
{
    /// <summary>
    /// Web defaults match property names case-insensitively and camelCase the anonymous request
    /// bodies; the response records pin their snake_case names explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public SupplierAuthService()
    {
        _httpClient = SupplierHttp.CreateClient(TimeSpan.FromSeconds(45));
        // Request paths below have no leading slash, so they are resolved relative to this
        // absolute base address.
        _httpClient.BaseAddress = new Uri(SupplierHttp.ResolveBaseUrl(), UriKind.Absolute);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CloudLabelPrinter/0.3.29");
    }

    /// <summary>手机号+密码登录；需要短信验证的账号统一拦截并提示。</summary>
    public async Task<SupplierLoginSession> LoginAsync(
        string phone,
        string password,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            HttpMethod.Post,
            "supplier/api/v1/auth/printer-login",
            new { phone = phone.Trim(), password },
            accessToken: null,
            cancellationToken);
        var data = await ReadEnvelopeAsync<LoginResponse>(response, cancellationToken);
        // SMS-required accounts and responses lacking a token or user are all rejected with the
        // same message, so a partial response never yields a session.
        if (data.SmsRequired || string.IsNullOrWhiteSpace(data.AccessToken) || data.User is null)
        {
            throw new SupplierAuthException("请使用面单员或渠道账号的手机号和密码登录，无需短信验证码。");
        }

        // Expiry is measured from when the response is read, e.g. expires_in 7200 gives UtcNow
        // plus two hours; a missing expires_in defaults to 0 and yields an already-expired
        // session.
        return new SupplierLoginSession(
            data.AccessToken,
            DateTimeOffset.UtcNow.AddSeconds(data.ExpiresIn),
            data.User);
    }

    /// <summary>生成微信扫码登录票据。</summary>
    public async Task<WechatLoginTicket> CreateWechatQrAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            HttpMethod.Post, "supplier/api/v1/auth/wechat/qr", null, accessToken: null, cancellationToken);
        var data = await ReadEnvelopeAsync<WechatQrResponse>(response, cancellationToken);
        // All three ticket fields must be present, otherwise the QR flow is reported as
        // unavailable rather than returning a half-filled ticket.
        if (string.IsNullOrWhiteSpace(data.TicketId)
            || string.IsNullOrWhiteSpace(data.PollSecret)
            || string.IsNullOrWhiteSpace(data.Image))
        {
            throw new SupplierAuthException("微信扫码登录暂不可用，请稍后重试。");
        }

        return new WechatLoginTicket(data.TicketId, data.PollSecret, data.ExpiresIn, data.Image);
    }

    /// <summary>查询票据状态；待授权/已授权属于业务状态，不当作登录失败。</summary>
    public async Task<WechatLoginPoll> PollWechatLoginAsync(
        string ticketId,
        string pollSecret,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            HttpMethod.Post,
            "supplier/api/v1/auth/wechat/poll",
            new { ticket_id = ticketId, poll_secret = pollSecret },
            accessToken: null,
            cancellationToken);
        var data = await ReadEnvelopeAsync<WechatPollResponse>(response, cancellationToken);
        SupplierLoginSession? session = null;
        // Only a confirmed status carrying both a token and a user produces a session; any other
        // status returns with a null session so the caller can inspect Status and keep polling.
        if (data.Status == "confirmed" && !string.IsNullOrWhiteSpace(data.AccessToken) && data.User is not null)
        {
            session = new SupplierLoginSession(
                data.AccessToken,
                DateTimeOffset.UtcNow.AddSeconds(data.ExpiresIn),
                data.User);
        }

        return new WechatLoginPoll(data.Status, data.Message, session);
    }

    /// <summary>用已有 token 查询当前账号信息。</summary>
    public async Task<SupplierUser> GetCurrentUserAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            HttpMethod.Get, "supplier/api/v1/auth/me", null, accessToken, cancellationToken);
        return await ReadEnvelopeAsync<SupplierUser>(response, cancellationToken);
    }

    /// <summary>
    /// The returned response belongs to the caller, which disposes it with a using declaration
    /// after reading the envelope.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        string? accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        // Connection: close makes each call use a new connection, and disabling Expect:
        // 100-continue sends the JSON body without waiting for an interim reply.
        request.Headers.ConnectionClose = true;
        request.Headers.ExpectContinue = false;
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        try
        {
            return await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SupplierAuthException("连接服务超时，请检查网络后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Security.Authentication.AuthenticationException or IOException)
        {
            throw new SupplierAuthException(
                SupplierHttp.CreateNetworkErrorMessage(ex, "无法连接供应商服务，请检查网络后重试。"));
        }
    }

    private static async Task<T> ReadEnvelopeAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        ApiEnvelope<T>? envelope;
        try
        {
            // The body is parsed before the status is checked so that error responses can still
            // supply their message; a non-JSON body, such as an HTML error page, reports only the
            // HTTP status number.
            envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<T>>(JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            throw new SupplierAuthException($"服务返回内容异常（HTTP {(int)response.StatusCode}）。");
        }
        // Both a 2xx status and code 0 are required; e.g. HTTP 200 with a non-zero code still
        // throws, carrying the localized backend message and the status code.
        if (!response.IsSuccessStatusCode || envelope is null || envelope.Code != 0)
        {
            throw new SupplierAuthException(
                LocalizeError(response.StatusCode, envelope?.Message),
                response.StatusCode);
        }

        // A successful envelope with null data is treated as a failure instead of returning null
        // to the caller.
        return envelope.Data ?? throw new SupplierAuthException("服务没有返回登录数据，请稍后重试。");
    }

    /// <summary>服务端返回可能是后端规则原文；这里提供完整本地化兜底。</summary>
    private static string LocalizeError(System.Net.HttpStatusCode statusCode, string? message)
    {
        return BackendMessageLocalizer.Localize(statusCode, message, "登录失败");
    }

    private sealed record ApiEnvelope<T>(
        [property: JsonPropertyName("code")] int Code,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("data")] T? Data);

    /// <summary>
    /// Missing JSON fields fall back to the default values of the constructor parameters, so an
    /// absent sms_required reads as false and an absent expires_in reads as 0.
    /// </summary>
    private sealed record LoginResponse(
        [property: JsonPropertyName("sms_required")] bool SmsRequired,
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] long ExpiresIn,
        [property: JsonPropertyName("user")] SupplierUser? User);

    /// <summary>
    /// Here ExpiresIn stays a raw int and is passed through to the ticket unchanged, unlike the
    /// login responses, which turn it into a timestamp.
    /// </summary>
    private sealed record WechatQrResponse(
        [property: JsonPropertyName("ticket_id")] string? TicketId,
        [property: JsonPropertyName("poll_secret")] string? PollSecret,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("image")] string? Image);

    private sealed record WechatPollResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] long ExpiresIn,
        [property: JsonPropertyName("user")] SupplierUser? User);
}

/// <summary>微信扫码登录票据。</summary>
public sealed record WechatLoginTicket(
    string TicketId,
    string PollSecret,
    int ExpiresIn,
    string Image);
