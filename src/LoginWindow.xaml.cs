/*
 * Code-behind for a supplier login dialog with two ways to sign in: a WeChat QR code that is
 * polled until confirmed, or a phone number with a password. Each start of the QR flow increments
 * a generation counter and replaces the cancellation source. Every poll loop compares the
 * generation it captured before it touches the UI, so an outdated loop exits quietly after a
 * refresh, a switch to the password panel, or closing the window. On success either path stores
 * Session and sets DialogResult to true, which closes a window shown with ShowDialog.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using CloudLabelPrinter.App.Models;
using CloudLabelPrinter.App.Services;

namespace CloudLabelPrinter.App;

/// <summary>
/// 供应商登录窗口，支持微信扫码登录与手机号密码登录
/// </summary>
public partial class LoginWindow
{
    /// <summary>
    /// Matches runs of non-digit characters; used both to strip them from phone text and to reject
    /// typed input containing any.
    /// </summary>
    private static readonly Regex DigitsOnly = new("[^0-9]+", RegexOptions.Compiled);
    /// <summary>
    /// Eleven digits starting with 1, where the second digit is 3–9.
    /// </summary>
    private static readonly Regex CnMobile = new(@"^1[3-9]\d{9}$", RegexOptions.Compiled);

    private readonly SupplierAuthService _authService;
    /// <summary>
    /// A running loop captures this value; any later start or stop increments it, so the loop's
    /// copy no longer matches and it stops updating the UI.
    /// </summary>
    private int _qrGeneration;
    /// <summary>
    /// Owned by the current QR loop; StartWechatLogin cancels, disposes and replaces it, while
    /// StopWechatLogin only cancels it.
    /// </summary>
    private CancellationTokenSource? _qrCts;

    /// <summary>
    /// Stays null unless one of the login paths succeeds.
    /// </summary>
    public SupplierLoginSession? Session { get; private set; }

    public LoginWindow(SupplierAuthService authService)
    {
        _authService = authService;
        InitializeComponent();
        // Cancelling aborts a pending delay or poll, so the loop ends through its
        // OperationCanceledException handler.
        Closed += (_, _) =>
        {
            _qrCts?.Cancel();
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StartWechatLogin();
    }

    private void RefreshQrButton_Click(object sender, RoutedEventArgs e)
    {
        StartWechatLogin();
    }

    private void ShowPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        StopWechatLogin();
        WechatPanel.Visibility = Visibility.Collapsed;
        PasswordPanel.Visibility = Visibility.Visible;
        PhoneInput.Focus();
    }

    private void ShowWechatButton_Click(object sender, RoutedEventArgs e)
    {
        PasswordPanel.Visibility = Visibility.Collapsed;
        WechatPanel.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;
        StartWechatLogin();
    }

    private void StartWechatLogin()
    {
        // The counter is incremented before the old token is cancelled, so when the old loop
        // resumes it already sees a mismatch and its finally block leaves the button alone.
        var generation = ++_qrGeneration;
        _qrCts?.Cancel();
        _qrCts?.Dispose();
        _qrCts = new CancellationTokenSource();
        // Fire-and-forget: RunWechatLoginAsync catches its own exceptions, including
        // OperationCanceledException.
        _ = RunWechatLoginAsync(generation, _qrCts.Token);
    }

    private void StopWechatLogin()
    {
        _qrGeneration++;
        _qrCts?.Cancel();
    }

    private async Task RunWechatLoginAsync(int generation, CancellationToken cancellationToken)
    {
        QrImage.Source = null;
        QrPlaceholderText.Text = "正在生成二维码";
        QrPlaceholderText.Visibility = Visibility.Visible;
        QrMessagePanel.Visibility = Visibility.Collapsed;
        QrHintText.Text = "请使用已绑定供应商的微信扫码，并在小程序里授权手机号。渠道账号请用手机号密码登录。";
        RefreshQrButton.IsEnabled = false;
        RefreshQrButtonText.Text = "正在生成…";

        try
        {
            var qr = await _authService.CreateWechatQrAsync(cancellationToken);
            // A refresh during QR creation makes this QR stale, so it is discarded without showing
            // it.
            if (generation != _qrGeneration) return;

            var bitmap = DecodeDataImage(qr.Image);
            if (bitmap is null)
            {
                ShowQrMessage("二维码生成失败，请刷新后再试。");
                return;
            }

            QrImage.Source = bitmap;
            QrPlaceholderText.Visibility = Visibility.Collapsed;
            RefreshQrButton.IsEnabled = true;
            RefreshQrButtonText.Text = "刷新二维码";

            // ExpiresIn is in seconds and is floored at 1; with ExpiresIn 0 the deadline is 1 s,
            // and the first check after the 2 s delay reports expiry.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Max(qr.ExpiresIn, 1));
            while (!cancellationToken.IsCancellationRequested && generation == _qrGeneration)
            {
                // Throws OperationCanceledException when cancelled, which leaves the loop.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    ShowQrMessage("二维码已失效，请刷新后再扫");
                    return;
                }

                WechatLoginPoll poll;
                try
                {
                    // The filter swallows the error only for the current generation; a stale loop
                    // lets it reach the outer handler, which shows nothing.
                    poll = await _authService.PollWechatLoginAsync(qr.TicketId, qr.PollSecret, cancellationToken);
                }
                catch (SupplierAuthException ex) when (generation == _qrGeneration)
                {
                    QrHintText.Text = ex.Message; // 临时网络问题，下一轮再试
                    continue;
                }
                if (generation != _qrGeneration) return;

                // Any other status, such as one still waiting for a scan, keeps the loop polling.
                if (poll.Status == "confirmed" && poll.Session is not null)
                {
                    Session = poll.Session;
                    // Setting DialogResult throws if the window is already closed, which is
                    // ignored here.
                    try { DialogResult = true; }
                    catch (InvalidOperationException) { /* 窗口已关闭 */ }
                    return;
                }

                if (poll.Status is "rejected" or "expired")
                {
                    ShowQrMessage(string.IsNullOrWhiteSpace(poll.Message)
                        ? "登录没有完成，请刷新二维码"
                        : poll.Message);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 用户切换页面 / 主动刷新二维码 / 关闭登录窗 —— 正常退出
        }
        catch (SupplierAuthException ex)
        {
            if (generation == _qrGeneration)
            {
                ShowQrMessage(ex.Message);
            }
        }
        catch (Exception)
        {
            if (generation == _qrGeneration)
            {
                ShowQrMessage("微信扫码登录暂不可用，请稍后重试。");
            }
        }
        finally
        {
            // The IsLoaded check skips the reset once the window is closed; the generation check
            // leaves the button to any newer loop.
            if (generation == _qrGeneration && IsLoaded)
            {
                RefreshQrButton.IsEnabled = true;
                RefreshQrButtonText.Text = "刷新二维码";
            }
        }
    }

    private void ShowQrMessage(string message)
    {
        // When a QR image is already shown, as when it expires, the image stays and the message
        // appears over it.
        if (QrImage.Source is null)
        {
            QrPlaceholderText.Text = "二维码暂不可用";
            QrPlaceholderText.Visibility = Visibility.Visible;
        }
        QrMessageText.Text = message;
        QrMessagePanel.Visibility = Visibility.Visible;
    }

    private static System.Windows.Media.Imaging.BitmapImage? DecodeDataImage(string dataUrl)
    {
        // Everything after the first "base64," is decoded, so any data URL prefix is accepted; a
        // missing marker or invalid Base64 yields null.
        var marker = dataUrl.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return null;

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(dataUrl[(marker + "base64,".Length)..].Trim());
        }
        catch (FormatException)
        {
            return null;
        }

        var image = new System.Windows.Media.Imaging.BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is
        // fine; Freeze makes the image read-only.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var phone = NormalizePhone(PhoneInput.Text);
        var password = PasswordInput.Password;

        if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("请填写手机号和密码。");
            return;
        }
        // For example, "+86 139 1234 5678" normalizes to 8613912345678, which has 13 digits, so
        // the 86 is dropped to give 13912345678, which matches.
        if (!CnMobile.IsMatch(phone))
        {
            ShowError("请输入正确的 11 位手机号。");
            PhoneInput.Focus();
            return;
        }

        // Locks the inputs while waiting; finally unlocks them again even after a successful
        // login.
        SetBusy(true);
        ErrorPanel.Visibility = Visibility.Collapsed;
        try
        {
            var session = await _authService.LoginAsync(phone, password);
            Session = session;
            DialogResult = true;
        }
        catch (SupplierAuthException ex)
        {
            ShowError(ex.Message);
            // Only an authentication error clears the password; for an unexpected error the
            // password stays in the box.
            PasswordInput.Clear();
            PasswordInput.Focus();
        }
        catch (Exception)
        {
            ShowError("登录失败，请稍后重试。");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void PhoneInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any typed composition that contains a non-digit is rejected as a whole.
        e.Handled = DigitsOnly.IsMatch(e.Text);
    }

    private void PhoneInput_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
        }
        else
        {
            // A paste replaces the whole field instead of inserting at the caret, and the default
            // paste is always cancelled; if no digits remain, the text is left unchanged.
            var pasted = NormalizePhone(e.DataObject.GetData(DataFormats.Text) as string ?? "");
            if (!string.IsNullOrEmpty(pasted))
            {
                PhoneInput.Text = pasted;
                PhoneInput.CaretIndex = pasted.Length;
            }
            e.CancelCommand();
        }
    }

    private static string NormalizePhone(string value)
    {
        // The 86 prefix is stripped only when at least 13 digits remain, and the result is cut to
        // 11 digits, so longer input loses its tail.
        var cleaned = DigitsOnly.Replace(value ?? "", "");
        // 兼容用户误粘贴带 +86 前缀的号码
        if (cleaned.StartsWith("86", StringComparison.Ordinal) && cleaned.Length >= 13)
            cleaned = cleaned[2..];
        return cleaned.Length <= 11 ? cleaned : cleaned[..11];
    }

    private void SetBusy(bool busy)
    {
        PhoneInput.IsEnabled = !busy;
        PasswordInput.IsEnabled = !busy;
        LoginButton.IsEnabled = !busy;
        LoginButtonText.Text = busy ? "正在验证账号…" : "登录并进入工作台  →";
        // Sets the cursor for the whole application until busy is cleared.
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // Lets the user move the window by dragging its header.
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing this way fires Closed, which cancels any QR polling.
        DialogResult = false;
    }
}
