using System.IO;
using System.Net;
using System.Net.Http;

namespace CloudLabelPrinter.App.Services;

/// <summary>
/// Windows 10 以下系统的网络栈：经 HttpWebRequest 发送，沿用 Win7NetworkSetup 写入的
/// ServicePointManager TLS 1.2 与连接设置。
/// </summary>
#pragma warning disable SYSLIB0014 // HttpWebRequest 已过时，但仍是读取 ServicePointManager 设置的那条网络栈
internal sealed class LegacyWindowsHttpHandler : HttpMessageHandler
{
    public LegacyWindowsHttpHandler()
    {
        // Off Windows the constructor throws, so SupplierHttp.CreateHandler moves on to the next
        // handler.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("旧版 Windows 网络栈只能在 Windows 上使用。");
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var web = WebRequest.CreateHttp(request.RequestUri ?? throw new InvalidOperationException("请求地址为空。"));
        web.Method = request.Method.Method;
        web.ProtocolVersion = HttpVersion.Version11;
        web.KeepAlive = request.Headers.ConnectionClose != true;
        web.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        if (request.Headers.UserAgent.Count > 0)
            web.UserAgent = request.Headers.UserAgent.ToString();
        if (request.Headers.Authorization is { } authorization)
            web.Headers[HttpRequestHeader.Authorization] = authorization.ToString();

        // Aborting the request is how a caller's cancellation or HttpClient's timeout reaches the
        // legacy stack.
        using var registration = cancellationToken.Register(web.Abort);
        HttpWebResponse response;
        try
        {
            if (request.Content is not null)
            {
                web.ContentType = request.Content.Headers.ContentType?.ToString();
                var body = await request.Content.ReadAsByteArrayAsync(cancellationToken);
                web.ContentLength = body.Length;
                await using var requestStream = await web.GetRequestStreamAsync();
                await requestStream.WriteAsync(body, cancellationToken);
            }
            else if (request.Method == HttpMethod.Post)
            {
                web.ContentLength = 0;
            }

            response = (HttpWebResponse)await web.GetResponseAsync();
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
        {
            // Error statuses come back as a normal response so the callers can read the envelope.
            response = errorResponse;
        }
        catch (WebException ex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw new HttpRequestException(ex.Message, ex);
        }

        using (response)
        {
            var buffer = new MemoryStream();
            await using (var responseStream = response.GetResponseStream())
            {
                await responseStream.CopyToAsync(buffer, cancellationToken);
            }
            buffer.Position = 0;

            var message = new HttpResponseMessage(response.StatusCode)
            {
                RequestMessage = request,
                ReasonPhrase = response.StatusDescription,
                Content = new StreamContent(buffer)
            };
            foreach (var name in response.Headers.AllKeys)
            {
                var values = response.Headers.GetValues(name) ?? Array.Empty<string>();
                // Headers such as Content-Type and Content-Disposition belong to the content.
                if (!message.Headers.TryAddWithoutValidation(name, values))
                    message.Content.Headers.TryAddWithoutValidation(name, values);
            }
            return message;
        }
    }
}
