/*
 * Tests of SupplierAuthService against a local server from ApiServer: password and WeChat QR
 * sign-in, resuming a saved session, and how refusals and broken replies become
 * SupplierAuthException messages. Each test starts its server first, because starting it is what
 * points the program's base URL and session folder at that server and its temporary directory.
 */
using System.Net.Http.Json;
using CloudLabelPrinter.App.Models;
using CloudLabelPrinter.App.Services;
using Xunit;

namespace CloudLabelPrinter.Tests;

public class SupplierAuthServiceTests
{
    private const string SmsRefusal = "请使用面单员或渠道账号的手机号和密码登录，无需短信验证码。";

    [Fact]
    public async Task PasswordLoginGivesASessionForTheAccount()
    {
        await using var server = await ApiServer.StartStubAsync();
        // Captured before the call so the expiry can be bracketed: with the 43200-second default
        // token lifetime, it must fall between this moment plus 12 hours and now plus 12 hours.
        var before = DateTimeOffset.UtcNow;

        // The phone number with surrounding spaces still signs in.
        var session = await new SupplierAuthService().LoginAsync(" 13800138001 ", "label123");

        Assert.False(string.IsNullOrWhiteSpace(session.AccessToken));
        Assert.Equal(("王面单", "示例印花工厂"), (session.User.DisplayName, session.User.SupplierName));
        Assert.InRange(session.ExpiresAt, before.AddHours(12), DateTimeOffset.UtcNow.AddHours(12));
    }

    [Fact]
    public async Task WechatQrLoginEndsInAConfirmedSession()
    {
        await using var server = await ApiServer.StartStubAsync();
        var auth = new SupplierAuthService();
        var ticket = await auth.CreateWechatQrAsync();
        Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", ticket.Image);

        // Before anyone confirms the ticket, polling reports pending and carries no session.
        var pending = await auth.PollWechatLoginAsync(ticket.TicketId, ticket.PollSecret);
        Assert.Equal(("pending", null), (pending.Status, pending.Session));

        // Stands for the user scanning the code in WeChat.
        using var wechat = new HttpClient();
        (await wechat.PostAsJsonAsync(server.BaseUrl + "stub/wechat/confirm",
            new { ticket_id = ticket.TicketId, phone = "13800138002", approve = true })).EnsureSuccessStatusCode();

        var confirmed = await auth.PollWechatLoginAsync(ticket.TicketId, ticket.PollSecret);
        Assert.Equal("confirmed", confirmed.Status);
        Assert.Equal("channel-501", confirmed.Session!.User.DisplayName);
        // The token from the confirmed poll is accepted by the me route and yields an equal user.
        Assert.Equal(confirmed.Session.User, await auth.GetCurrentUserAsync(confirmed.Session.AccessToken));
    }

    [Fact]
    public async Task SavedSessionResumesWithTheCurrentUser()
    {
        await using var server = await ApiServer.StartStubAsync();
        var auth = new SupplierAuthService();
        var session = await auth.LoginAsync("13800138001", "label123");
        // Separate SessionStore instances save and load, so the session carries over only through
        // the file in the temporary data home.
        await new SessionStore().SaveAsync(new StoredSupplierSession(session.AccessToken, session.ExpiresAt));

        var stored = await new SessionStore().LoadAsync();

        Assert.False(stored.Expired);
        Assert.Equal(session.User, await auth.GetCurrentUserAsync(stored.Session!.AccessToken));
    }

    [Fact]
    public async Task LoginsWithoutATokenAreRefused()
    {
        // The first server is disposed before the loopback starts, so the base URL variable then
        // points at the loopback.
        await using (await ApiServer.StartStubAsync())
        {
            var auth = new SupplierAuthService();
            Assert.Equal("手机号或密码错误。",
                (await Assert.ThrowsAsync<SupplierAuthException>(() => auth.LoginAsync("13800138001", "wrong"))).Message);
            // This account gets no token from password login and gets the same refusal text as the
            // blank-token reply below.
            Assert.Equal(SmsRefusal,
                (await Assert.ThrowsAsync<SupplierAuthException>(() => auth.LoginAsync("13800138003", "owner123"))).Message);
        }

        // A success envelope with sms_required false but a blank access_token still counts as no
        // token.
        await using var server = await ApiServer.StartLoopbackAsync(200,
            """{"code":0,"message":"ok","data":{"sms_required":false,"access_token":" ","expires_in":60,"user":{"id":1,"username":"a"}}}""");
        var service = new SupplierAuthService();
        Assert.Equal(SmsRefusal,
            (await Assert.ThrowsAsync<SupplierAuthException>(() => service.LoginAsync("13800138001", "x"))).Message);

        // A confirmed QR ticket without a token is no session; the login window keeps polling.
        server.Canned = (200, "application/json", """{"code":0,"message":"ok","data":{"status":"confirmed","message":"","expires_in":60}}""");
        var poll = await service.PollWechatLoginAsync("ticket", "secret");
        Assert.Equal(("confirmed", null), (poll.Status, poll.Session));
    }

    [Fact]
    public async Task EnvelopeFailuresBecomeReadableErrors()
    {
        // Not await using: the server is disposed by hand near the end, so the last call meets a
        // closed port.
        var server = await ApiServer.StartLoopbackAsync(200, """{"code":40010,"message":"账号已停用","data":null}""");
        var auth = new SupplierAuthService();
        async Task<SupplierAuthException> Fails() =>
            await Assert.ThrowsAsync<SupplierAuthException>(() => auth.GetCurrentUserAsync("token"));

        var refused = await Fails();
        // HTTP 200 with a non-zero envelope code surfaces the server's message without marking the
        // session invalid.
        Assert.Equal(("账号已停用", false), (refused.Message, refused.IsSessionInvalid));

        server.Canned = (502, "text/html", "<html>bad gateway</html>");
        // A body that is not the JSON envelope gives a content error naming the status.
        Assert.Equal("服务返回内容异常（HTTP 502）。", (await Fails()).Message);

        server.Canned = (200, "application/json", """{"code":0,"message":"ok","data":null}""");
        Assert.Equal("服务没有返回登录数据，请稍后重试。", (await Fails()).Message);

        server.Canned = (401, "application/json", """{"code":40100,"message":"Unauthenticated.","data":null}""");
        var expired = await Fails();
        // Only the 401 marks the session invalid, and its English message is replaced.
        Assert.Equal(("登录已失效，请重新登录。", true), (expired.Message, expired.IsSessionInvalid));

        await server.DisposeAsync();
        // With the port closed, the call fails as a connection error rather than an HTTP one.
        Assert.Equal("无法连接供应商服务，请检查网络后重试。", (await Fails()).Message);
    }
}
