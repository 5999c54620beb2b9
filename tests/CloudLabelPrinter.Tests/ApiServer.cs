using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

// The program reads its server address and session folder from the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudLabelPrinter.Tests;

/// <summary>
/// A server on 127.0.0.1 at a free port that the program's services are pointed at: the supplier
/// API stand-in, or a loopback that gives one canned reply for error shapes the stand-in never
/// sends. The session folder goes to a temporary directory, away from the user's own.
/// </summary>
internal sealed class ApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _dataHome = Directory.CreateTempSubdirectory("cloud-label-printer-").FullName;

    private ApiServer(WebApplication app) => _app = app;

    public string BaseUrl => _app.Urls.First() + "/";

    /// <summary>Status, content type and body of every reply of a loopback server.</summary>
    public (int Status, string ContentType, string Body) Canned { get; set; }

    public static Task<ApiServer> StartStubAsync() =>
        new ApiServer(SupplierApi.StubServer.Create(
            ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"])).StartAsync();

    public static Task<ApiServer> StartLoopbackAsync(int status, string body)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var server = new ApiServer(builder.Build()) { Canned = (status, "application/json", body) };
        server._app.Run(context =>
        {
            context.Response.StatusCode = server.Canned.Status;
            context.Response.ContentType = server.Canned.ContentType;
            return context.Response.WriteAsync(server.Canned.Body);
        });
        return server.StartAsync();
    }

    private async Task<ApiServer> StartAsync()
    {
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("CLOUD_LABEL_PRINTER_API_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dataHome, recursive: true);
    }
}
