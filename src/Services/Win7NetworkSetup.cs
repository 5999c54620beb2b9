/*
 * Prepares networking for older Windows once per process. Apply turns off HTTP/2 for the managed
 * socket handler and sets ServicePointManager defaults. On Windows it also writes TLS 1.2 registry
 * values for SChannel, WinHTTP and the .NET Framework runtime. IsLegacyWindows checks the reported
 * version and then the kernel version from RtlGetVersion, and UseLegacyHttpStack adds an
 * environment override on top. Each registry write and OS query swallows its own failures.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace CloudLabelPrinter.App.Services;

/// <summary>
/// Windows 7 TLS 能力补齐：关闭 HTTP/2，
/// 并写入 SChannel、WinHTTP 与 .NET 的 TLS 1.2 注册表开关。
/// </summary>
internal static class Win7NetworkSetup
{
    /// <summary>
    /// Set to 1 by the first Apply call; later calls, from any thread, get 1 back from
    /// Interlocked.Exchange and return at once.
    /// </summary>
    private static int _applied;

    [DllImport("ntdll.dll", SetLastError = true)]
    private static extern int RtlGetVersion(ref OsVersionInfoEx versionInfo);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfoEx
    {
        public int DwOsVersionInfoSize;
        public uint DwMajorVersion;
        public uint DwMinorVersion;
        public uint DwBuildNumber;
        public uint DwPlatformId;
        /// <summary>
        /// Fixed 128-character inline buffer, matching the native structure's service-pack string
        /// field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string SzCsdVersion;
    }

    public static void Apply()
    {
        if (Interlocked.Exchange(ref _applied, 1) == 1)
        {
            return;
        }

        // Runs outside the try, so HTTP/2 is turned off even if the ServicePointManager settings
        // below throw.
        AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", false);

        try
        {
            // Old systems are pinned to TLS 1.2; newer ones leave the protocol choice to the OS.
            ServicePointManager.SecurityProtocol = IsLegacyWindows()
                ? SecurityProtocolType.Tls12
                : SecurityProtocolType.SystemDefault;
            ServicePointManager.Expect100Continue = false;
            // Raises the limit to at least 16 but never lowers a higher one.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
        }
        catch
        {
        }

        // The ServicePointManager settings apply on every platform; only the registry writes below
        // are limited to Windows.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        TryEnableSchannelTls12();
        TryEnableWinHttpTls12();
        TryEnableDotNetStrongCrypto();
    }

    /// <summary>
    /// 是否改用原生 WinHttp 网络栈：环境变量强制开启或老系统时为真。
    /// </summary>
    public static bool UseLegacyHttpStack()
    {
        // Only the exact value "1" turns this on; an unset or any other value falls through to the
        // version check.
        if (string.Equals(Environment.GetEnvironmentVariable("CLOUD_LABEL_PRINTER_FORCE_LEGACY_HTTP"), "1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IsLegacyWindows();
    }

    /// <summary>
    /// 真实 Windows 版本低于 10 即判定为“老系统”。
    /// </summary>
    public static bool IsLegacyWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // A version below 10 here settles it; when 10 or later is reported, the kernel version
            // below is checked as well and decides.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0))
            {
                return true;
            }
        }
        catch
        {
        }

        var real = GetRealWindowsVersion();
        if (real is not null)
        {
            return real.Major < 10;
        }

        // Reached only when no version could be read, which counts as not legacy.
        return false;
    }

    /// <summary>直接读内核真实版本号（兼容模式 / 未经 manifest 声明都可读）。</summary>
    private static Version? GetRealWindowsVersion()
    {
        try
        {
            // The size field must be set to the marshaled struct size before RtlGetVersion is
            // called.
            var info = new OsVersionInfoEx { DwOsVersionInfoSize = Marshal.SizeOf<OsVersionInfoEx>() };
            // Zero means success; any other status, or a failed call, falls back to
            // Environment.OSVersion.
            if (RtlGetVersion(ref info) == 0)
            {
                return new Version((int)info.DwMajorVersion, (int)info.DwMinorVersion, (int)info.DwBuildNumber);
            }
        }
        catch
        {
        }

        return Environment.OSVersion.Version;
    }

    private static void TryEnableSchannelTls12()
    {
        // These writes go to HKLM and need rights to write there; without them TrySetDword fails
        // silently and nothing changes.
        TrySetDword(
            Microsoft.Win32.RegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client",
            "DisabledByDefault",
            0);
        TrySetDword(
            Microsoft.Win32.RegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client",
            "Enabled",
            1);
    }

    private static void TryEnableWinHttpTls12()
    {
        // 0x00000A00 = TLS 1.1 + TLS 1.2。
        TrySetDword(
            Microsoft.Win32.RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp",
            "DefaultSecureProtocols",
            0x00000A00);
        // Same value again under the Wow6432Node path for 32-bit WinHTTP callers.
        TrySetDword(
            Microsoft.Win32.RegistryHive.LocalMachine,
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp",
            "DefaultSecureProtocols",
            0x00000A00);
    }

    /// <summary>
    /// 让 .NET Framework 的 HttpWebRequest 使用强密码学，否则即使 SecurityProtocol 设置了
    /// Tls12，部分组合下仍会建连失败。
    /// </summary>
    private static void TryEnableDotNetStrongCrypto()
    {
        string[] clrKeys =
        {
            @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319",
            @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v4.0.30319",
        };

        foreach (var key in clrKeys)
        {
            // Both flags are written under the native and the Wow6432Node Framework keys.
            TrySetDword(Microsoft.Win32.RegistryHive.LocalMachine, key, "SchUseStrongCrypto", 1);
            TrySetDword(Microsoft.Win32.RegistryHive.LocalMachine, key, "SystemDefaultTlsVersions", 1);
        }
    }

    private static void TrySetDword(Microsoft.Win32.RegistryHive hive, string subKey, string name, int value)
    {
        try
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Default);
            // Creates the key path when it does not exist yet.
            using var key = baseKey.CreateSubKey(subKey, writable: true);
            if (key is null)
            {
                return;
            }

            var current = key.GetValue(name);
            // Skips the write when an equal DWORD is already stored; a value of another type is
            // overwritten as a DWORD.
            if (current is int existing && existing == value)
            {
                return;
            }

            // Registry errors such as denied access are swallowed, leaving the value as it was.
            key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch
        {
        }
    }
}
