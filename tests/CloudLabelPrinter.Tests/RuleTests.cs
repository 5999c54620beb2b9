/*
 * Unit tests of rules that need no server: how the saved session file is read back and cleaned up,
 * how backend failures become Chinese messages, and how tracking numbers are found and normalized.
 * The session test points XDG_DATA_HOME at its own temporary folder, which relies on the assembly
 * running tests one at a time, since that variable is process-wide.
 */
using System.Net;
using System.Text;
using CloudLabelPrinter.App.Models;
using CloudLabelPrinter.App.Services;
using Xunit;

namespace CloudLabelPrinter.Tests;

public class RuleTests
{
    [Fact]
    public async Task SessionStoreDropsExpiredBlankAndCorruptSessions()
    {
        var home = Directory.CreateTempSubdirectory("cloud-label-printer-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var store = new SessionStore();
            Assert.Equal(SessionLoad.None, await store.LoadAsync());
            // Searches recursively because the test only knows that the store writes somewhere
            // below the data home; Single fails if the save made no file or more than one.
            string SavedFile() => Directory.GetFiles(home, "session.json", SearchOption.AllDirectories).Single();

            await store.SaveAsync(new StoredSupplierSession("token", DateTimeOffset.UtcNow.AddSeconds(-1)));
            var path = SavedFile();
            // A token already past its expiry loads as a null session with the flag true, which is
            // not SessionLoad.None, and the file is deleted.
            Assert.Equal(new SessionLoad(null, true), await store.LoadAsync());
            Assert.False(File.Exists(path));

            // A whitespace token with a future expiry counts as no session at all, and the file is
            // deleted too.
            await store.SaveAsync(new StoredSupplierSession(" ", DateTimeOffset.UtcNow.AddHours(1)));
            Assert.Equal(SessionLoad.None, await store.LoadAsync());
            Assert.False(File.Exists(path));

            // Truncated JSON is dropped the same way instead of throwing.
            await File.WriteAllTextAsync(path, "{\"accessToken\":");
            Assert.Equal(SessionLoad.None, await store.LoadAsync());
            Assert.False(File.Exists(path));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    /// <summary>
    /// A 400 keeps the server's own message, trimmed; 401, 403, 404, 429 and 503 get fixed texts
    /// whatever the message, even null or empty; the English 422 message is dropped for the
    /// fallback plus the status.
    /// </summary>
    [Theory]
    [InlineData(400, " 订单已取消 ", "订单已取消")]
    [InlineData(401, "Unauthenticated.", "登录已失效，请重新登录。")]
    [InlineData(403, "", "当前账号没有权限执行此操作。")]
    [InlineData(404, null, "没有找到相关数据，请确认单号后重试。")]
    [InlineData(429, "Too Many Attempts.", "请求过于频繁，请稍后再试。")]
    [InlineData(503, "Service Unavailable", "供应商服务暂时不可用，请稍后重试。")]
    [InlineData(422, "The phone field is required.", "请求失败（HTTP 422）。")]
    public void BackendMessagesAreShownInChinese(int status, string? message, string expected)
    {
        // The third argument is the fallback text, which the 422 case shows as the prefix before
        // the status.
        Assert.Equal(expected, BackendMessageLocalizer.Localize((HttpStatusCode)status, message, "请求失败"));
    }

    [Fact]
    public void TrackingNumbersAreFoundAndPlaceholdersAreNot()
    {
        // The lower-case prefix is upper-cased; the next two asserts show that a letter touching
        // either end blocks the match.
        Assert.Equal("SF12345678901", WaybillDocument.TryExtractTracking("运单 sf12345678901 已打印"));
        Assert.Null(WaybillDocument.TryExtractTracking("XSF12345678901"));
        Assert.Null(WaybillDocument.TryExtractTracking("SF12345678901X"));
        // The byte overload finds the number inside PDF text-drawing bytes.
        Assert.Equal("YT202612130004", WaybillDocument.TryExtractTracking(Encoding.ASCII.GetBytes("BT (YT202612130004) Tj ET")));

        // Placeholder wording is not a tracking number, even after trimming.
        Assert.Null(WaybillDocument.NormalizeTracking(" 未申请电子面单 "));
        Assert.False(WaybillDocument.IsRealTrackingNumber("电子面单"));
        Assert.Equal("DB778", WaybillDocument.NormalizeTracking(" DB778 "));
        // A number inside a file name is pulled out and upper-cased.
        Assert.Equal("ZTO12345678901", WaybillDocument.NormalizeTracking("waybill-zto12345678901.pdf"));

        // A BOM and leading whitespace are stripped before the PDF signature is checked.
        Assert.True(WaybillDocument.IsPdf(WaybillDocument.Normalize([0xEF, 0xBB, 0xBF, (byte)' ', (byte)'\n', .. "%PDF-1.7"u8])));
    }
}
