/*
 * Builds HttpClient instances for supplier requests and turns their network failures into
 * user-facing messages. CreateClient calls Win7NetworkSetup.Apply first, then wraps the handler
 * that CreateHandler picks. When UseLegacyHttpStack is true, CreateHandler tries
 * LegacyWindowsHttpHandler, then WinHttpHandler. It uses SocketsHttpHandler if both constructors
 * throw or the legacy stack is off. Both WinHttpHandler and SocketsHttpHandler fix TLS 1.2 and
 * skip revocation checks. ResolveBaseUrl lets an environment variable override the production
 * address.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace CloudLabelPrinter.App.Services;

/// <summary>供应商业务请求脱离 UI 线程后仍需 TLS、代理和系统证书校验。</summary>
internal static class SupplierHttp
{
    public const string ProductionApiBaseUrl = "https://api.supplier-service.example";

    public static HttpClient CreateClient(TimeSpan timeout)
    {
        Win7NetworkSetup.Apply();
        return new HttpClient(CreateHandler(), disposeHandler: true)
        {
            Timeout = timeout,
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    public static string ResolveBaseUrl()
    {
        var value = Environment.GetEnvironmentVariable("CLOUD_LABEL_PRINTER_API_BASE_URL");
        return (string.IsNullOrWhiteSpace(value) ? ProductionApiBaseUrl : value.Trim()).TrimEnd('/') + "/";
    }

    public static string CreateNetworkErrorMessage(Exception exception, string fallback)
    {
        // TLS failures get a certificate-oriented message, and on legacy Windows both branches
        // replace the caller's fallback with fixed text.
        if (IsTlsOrCertificateFailure(exception))
        {
            return Win7NetworkSetup.IsLegacyWindows()
                ? "无法与供应商服务建立安全连接。请检查网络、系统时间后重试。"
                : "无法验证供应商服务的安全证书，请检查系统时间和根证书后重试。";
        }

        return Win7NetworkSetup.IsLegacyWindows() ? "无法连接供应商服务。请检查网络后重试。" : fallback;
    }

    private static HttpMessageHandler CreateHandler()
    {
        if (Win7NetworkSetup.UseLegacyHttpStack())
        {
            // A throwing constructor drops to the next handler, and if WinHttpHandler also throws,
            // the empty catch lets control reach the sockets handler.
            try { return new LegacyWindowsHttpHandler(); }
            catch
            {
                try { return CreateWinHttpHandler(); }
                catch { }
            }
        }

        return CreateSocketsHandler();
    }

    private static HttpMessageHandler CreateSocketsHandler() => new SocketsHttpHandler
    {
        SslOptions = new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = ValidateServerCertificate
        },
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AllowAutoRedirect = true,
        UseProxy = true
    };

    private static HttpMessageHandler CreateWinHttpHandler() => new WinHttpHandler
    {
        SslProtocols = SslProtocols.Tls12,
        CheckCertificateRevocationList = false,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        SendTimeout = TimeSpan.FromSeconds(30),
        ReceiveHeadersTimeout = TimeSpan.FromSeconds(30),
        ReceiveDataTimeout = TimeSpan.FromSeconds(60),
        WindowsProxyUsePolicy = WindowsProxyUsePolicy.UseWinInetProxy
    };

    private static bool ValidateServerCertificate(object? sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) { return true; }
        // Only a result that is exactly RemoteCertificateChainErrors, with a certificate present,
        // gets a second check. Name mismatch or a missing certificate, alone or combined with
        // chain errors, is rejected.
        if (errors != SslPolicyErrors.RemoteCertificateChainErrors || certificate is null) { return false; }
        try
        {
            using var rebuild = new X509Chain();
            rebuild.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (chain is not null)
            {
                // Certificates the server sent become extra candidates while the chain is rebuilt
                // with revocation off, and any exception during the rebuild counts as a rejection.
                foreach (var element in chain.ChainElements) { rebuild.ChainPolicy.ExtraStore.Add(element.Certificate); }
            }
            return rebuild.Build(certificate as X509Certificate2 ?? new X509Certificate2(certificate));
        }
        catch { return false; }
    }

    private static bool IsTlsOrCertificateFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Every InnerException level is checked, so a wrapped AuthenticationException still
            // matches. A message containing any listed keyword, compared case-insensitively, also
            // counts as a TLS failure.
            if (current is AuthenticationException) { return true; }
            var message = current.Message ?? string.Empty;
            if (message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || message.Contains("TLS", StringComparison.OrdinalIgnoreCase)
                || message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                || message.Contains("secure channel", StringComparison.OrdinalIgnoreCase)
                || message.Contains("安全通道", StringComparison.OrdinalIgnoreCase)
                || message.Contains("信任关系", StringComparison.OrdinalIgnoreCase)
                || message.Contains("unexpected EOF", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Result of polling a WeChat login: a status string, a message, and a session that may be null.
/// </summary>
public sealed record WechatLoginPoll(string Status, string Message, Models.SupplierLoginSession? Session);
