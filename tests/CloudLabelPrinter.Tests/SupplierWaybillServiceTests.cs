/*
 * Tests of SupplierWaybillService: listing an order's production files as printable pages,
 * checking pieces in on the merge shelf, and reading the shelf board. Tests on
 * ApiServer.StartStubAsync sign in by password first and get a fresh server store each time, so
 * check-ins from one test never show in another. The loopback tests use a fixed token that the
 * loopback never checks and feed canned file lists and failure shapes.
 */
using CloudLabelPrinter.App.Models;
using CloudLabelPrinter.App.Services;
using Xunit;

namespace CloudLabelPrinter.Tests;

public class SupplierWaybillServiceTests
{
    /// <summary>
    /// Needs a started server, since the token comes from a password login against it.
    /// </summary>
    private static async Task<SupplierWaybillService> SignInAsync() =>
        new((await new SupplierAuthService().LoginAsync("13800138001", "label123")).AccessToken);

    /// <summary>
    /// Renders a page as number, side keys and copies, for example 1:front,back:2.
    /// </summary>
    private static string Describe(OrderPreviewPage page) =>
        $"{page.PageNumber}:{string.Join(",", page.Sides.Select(side => side.SideKey))}:{page.PrintCopies}";

    // Loading a thumbnail makes a WPF image, which this runtime can't, so only the pages are tested.
    [Fact]
    public async Task ProductionFilesListPagesWithTheirSides()
    {
        await using var server = await ApiServer.StartStubAsync();
        var service = await SignInAsync();

        // The second argument is the order quantity that the pages share.
        var pages = await service.ListOrderPreviewPagesAsync(1001, 4);

        Assert.Equal(["第 1 页", "第 2 页"], pages.Select(page => page.PageTitle));
        Assert.Equal(["正面", "反面"], pages[0].Sides.Select(side => side.Label));
        // With quantity 4 over two pages, the first page's hint asks for two copies.
        Assert.Equal("打印 2 张", pages[0].PrintHint);
        Assert.True(pages[0].Sides[1].IsLoading);
        // Preview URLs are built on the server's own scheme and host, so they reach its tokenless
        // preview route.
        Assert.Equal(server.BaseUrl + "files/1001/2.png", pages[0].Sides[1].PreviewUrl);
    }

    [Fact]
    public async Task MergeShelfCheckInHoldsPiecesUntilTheMergedOrderIsComplete()
    {
        await using var server = await ApiServer.StartStubAsync();
        var service = await SignInAsync();

        // The padded order number is accepted; order 1004 is the first of a two-order merge, so it
        // is held in slot A01.
        var first = await service.CheckInMergeShelfAsync(1004, " SO2026121304 ");
        Assert.Equal((true, true, false), (first.Applies, first.Holding, first.Ready));
        Assert.Equal(("A01", 1, 2), (first.SlotCode, first.ArrivedCount, first.ExpectedCount));
        // Exactly one board line is marked as the current order.
        Assert.Equal("SO2026121304 · 已到", Assert.Single(first.Orders, order => order.Current).BoardLine);

        // The second piece completes the merge: ready, no longer held, two arrived.
        var last = await service.CheckInMergeShelfAsync(1005, "SO2026121305");
        Assert.Equal((true, false, 2), (last.Ready, last.Holding, last.ArrivedCount));
        // Checking in the completed order again reports ReentryRequired.
        Assert.True((await service.CheckInMergeShelfAsync(1005, "SO2026121305")).ReentryRequired);
        // An order outside any merge gets Applies false.
        Assert.False((await service.CheckInMergeShelfAsync(1001, "SO2026121301")).Applies);
    }

    [Fact]
    public async Task ShelfBoardShowsSlotsAndCounts()
    {
        await using var server = await ApiServer.StartStubAsync();
        var service = await SignInAsync();
        await service.CheckInMergeShelfAsync(1004, "SO2026121304");

        var board = await service.GetShelfBoardAsync();

        // One check-in leaves one of the four slots holding and three available.
        Assert.Equal((4, 3, 1, 0), (board.SlotTotal, board.AvailableCount, board.HoldingCount, board.ReadyCount));
        var slot = board.Slots[0];
        Assert.Equal(("A01", "等待到齐", "1/2"), (slot.SlotCode, slot.StateLabel, slot.Progress));
        Assert.Equal(["SO2026121304 · 已到", "SO2026121305 · 未到"], slot.Orders.Select(order => order.BoardLine));
    }

    [Fact]
    public async Task PreviewPagesPairSidesByPositionAndSpreadTheQuantity()
    {
        await using var server = await ApiServer.StartLoopbackAsync(200, """
            {"code":0,"message":"ok","data":{"items":[
              {"file_name":"A-2-front.png","status":"ready","preview_url":"http://127.0.0.1/2f","print_copies":1},
              {"file_name":"A-1-back.png","status":"READY","preview_url":"http://127.0.0.1/1b","print_copies":1},
              {"file_name":"A-1-front.png","status":"ready","preview_url":"http://127.0.0.1/1f","print_copies":1},
              {"file_name":"A.pdf","file_type":"pdf","status":"ready","preview_url":"http://127.0.0.1/pdf","print_copies":1},
              {"file_name":"A-3-front.png","status":"processing","preview_url":"http://127.0.0.1/3f","print_copies":1},
              {"file_name":"box.png","status":"ready","preview_url":"http://127.0.0.1/box","print_copies":0}]}}
            """);
        // Items arrive unsorted, one with an upper-case READY status, and still end up as sheets 1
        // and 2 followed by a single other page.
        var service = new SupplierWaybillService("token");

        // Sheets by position with front before back, other files after them; only the sheets
        // share the quantity, and only when it divides evenly.
        Assert.Equal(["1:front,back:2", "2:front:2", "3:other:1"], (await service.ListOrderPreviewPagesAsync(1, 4)).Select(Describe));
        // Quantity 5 does not split evenly over the two sheets, so each falls back to its declared
        // single copy, where quantity 4 gave each 2.
        Assert.Equal(["1:front,back:1", "2:front:1", "3:other:1"], (await service.ListOrderPreviewPagesAsync(1, 5)).Select(Describe));

        // A bare array; a lone sheet takes the whole quantity, and declared copies win over it.
        server.Canned = (200, "application/json", """
            {"code":0,"message":"ok","data":[
              {"file_name":"B-1-front.png","file_type":"back","status":"ready","preview_url":"http://127.0.0.1/b","print_copies":1}]}
            """);
        // The file_type back overrides the front in the file name, and the lone sheet takes all
        // three copies.
        Assert.Equal(["1:back:3"], (await service.ListOrderPreviewPagesAsync(1, 3)).Select(Describe));
        server.Canned = (200, "application/json", """
            {"code":0,"message":"ok","data":[
              {"file_name":"C-1-front.png","status":"ready","preview_url":"http://127.0.0.1/c","print_copies":2},
              {"file_name":"C-1-back.png","status":"ready","preview_url":"http://127.0.0.1/d","print_copies":1}]}
            """);
        // The page prints 2, the front's declared count, not the whole quantity of 6.
        Assert.Equal(["1:front,back:2"], (await service.ListOrderPreviewPagesAsync(1, 6)).Select(Describe));

        server.Canned = (500, "application/json", """{"code":50000,"message":"error","data":null}""");
        // A failed file list yields no pages rather than an exception, unlike the shelf calls
        // below.
        Assert.Empty(await service.ListOrderPreviewPagesAsync(1, 1));
    }

    [Fact]
    public async Task EnvelopeFailuresOfShelfCallsBecomeReadableErrors()
    {
        await using var server = await ApiServer.StartLoopbackAsync(401, """{"code":40100,"message":"Unauthenticated.","data":null}""");
        var service = new SupplierWaybillService("stale");
        async Task<string> Board() => (await Assert.ThrowsAsync<SupplierAuthException>(() => service.GetShelfBoardAsync())).Message;
        async Task<string> CheckIn() => (await Assert.ThrowsAsync<SupplierAuthException>(() => service.CheckInMergeShelfAsync(1, "x"))).Message;

        var expired = await Assert.ThrowsAsync<SupplierAuthException>(() => service.CheckInMergeShelfAsync(1, "x"));
        Assert.Equal(("登录已失效，请重新登录。", true), (expired.Message, expired.IsSessionInvalid));
        // A 401 marks the session invalid for both shelf calls.
        Assert.True((await Assert.ThrowsAsync<SupplierAuthException>(() => service.GetShelfBoardAsync())).IsSessionInvalid);

        server.Canned = (409, "application/json", """{"code":40900,"message":"合单货架已满","data":null}""");
        // The server's own message in a 409 envelope is shown as sent.
        Assert.Equal("合单货架已满", await CheckIn());

        server.Canned = (200, "application/json", """{"code":0,"message":"ok","data":null}""");
        // A success envelope with null data gives each call its own fixed message.
        Assert.Equal(("后台没有返回订单数据。", "后台没有返回货架柜数据。"), (await Board(), await CheckIn()));

        server.Canned = (502, "text/html", "<html>bad gateway</html>");
        // A non-JSON 502 also gives each call its own wording, both naming the status.
        Assert.Equal(("后台返回内容异常（HTTP 502）。", "货架柜登记失败，后台响应异常（HTTP 502）。"), (await Board(), await CheckIn()));
    }
}
