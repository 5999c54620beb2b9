using System.Net;
using System.Text.RegularExpressions;

namespace CloudLabelPrinter.App.Services;

/// <summary>
/// 服务端消息本地化：已是中文的消息原样保留，空消息或后端英文规则原文按 HTTP 状态换成中文提示。
/// </summary>
internal static class BackendMessageLocalizer
{
    private static readonly Regex Chinese = new(@"\p{IsCJKUnifiedIdeographs}", RegexOptions.Compiled);

    public static string Localize(HttpStatusCode status, string? message, string fallback)
    {
        var text = message?.Trim();
        if (!string.IsNullOrEmpty(text) && Chinese.IsMatch(text))
        {
            return text;
        }

        // 5xx 都视为服务端故障；其余未列出的状态使用调用方的兜底文案并附上状态码。
        return (int)status switch
        {
            401 => "登录已失效，请重新登录。",
            403 => "当前账号没有权限执行此操作。",
            404 => "没有找到相关数据，请确认单号后重试。",
            429 => "请求过于频繁，请稍后再试。",
            >= 500 and <= 599 => "供应商服务暂时不可用，请稍后重试。",
            _ => $"{fallback}（HTTP {(int)status}）。"
        };
    }
}
