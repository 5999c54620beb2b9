/*
 * Manages which window the application shows and when it shuts down. At startup it offers a
 * desktop shortcut and loads the saved session. A saved session is checked with the auth service
 * before the main window opens; otherwise a modal login dialog runs, and a successful login is
 * saved and opens the main window. ExpireSession can be called from any thread: an interlocked
 * flag lets only the first call through until the next login dialog closes, and the rest of the
 * work runs on the dispatcher.
 */
using CloudLabelPrinter.App.Models;
using CloudLabelPrinter.App.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CloudLabelPrinter.App;

public partial class App : Application
{
    private readonly SupplierAuthService _authService;
    private readonly SessionStore _sessionStore = new();
    /// <summary>
    /// True only while the main window is closed on purpose, so its Closed handler does not shut
    /// the application down.
    /// </summary>
    private bool _switchingWindows;
    /// <summary>
    /// Holds 0 or 1. The first ExpireSession call sets it to 1, and ShowLoginWindowAsync resets it
    /// to 0, so repeated expiry reports produce one prompt.
    /// </summary>
    private int _sessionExpiryHandled;

    static App()
    {
        Win7NetworkSetup.Apply();
    }

    public App()
    {
        Win7NetworkSetup.Apply();
        InitializeComponent();
        _authService = new SupplierAuthService();
    }

    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        PromptToCreateDesktopShortcut();
        var stored = await _sessionStore.LoadAsync();
        if (stored.Expired)
        {
            PromptSessionExpired("登录已失效，请重新登录。");
        }
        else if (stored.Session is not null)
        {
            try
            {
                // The stored token is checked with the server before use. Only an error flagged as
                // session-invalid clears the stored session.
                var user = await _authService.GetCurrentUserAsync(stored.Session.AccessToken);
                ShowMainWindow(user, stored.Session.AccessToken, stored.Session.ExpiresAt);
                // Returning here skips the login dialog at the end of the method.
                return;
            }
            catch (SupplierAuthException ex) when (ex.IsSessionInvalid)
            {
                await _sessionStore.ClearAsync();
                PromptSessionExpired("登录已失效，请重新登录。");
            }
            catch (Exception ex)
            {
                // Any other failure, such as the network being down, keeps the saved session for
                // the next start, says why, and falls through to the login window.
                MessageBox.Show("无法恢复上次登录：" + ex.Message, "小鹅面单打印助手", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        await ShowLoginWindowAsync();
    }

    private static void PromptToCreateDesktopShortcut()
    {
        // Looks on both the per-user and the all-users desktop, so a shortcut on either one stops
        // the prompt.
        static string? ExistingShortcutDirectory()
        {
            var directories = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };
            return directories.FirstOrDefault(dir => !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "小鹅面单打印助手.lnk")));
        }

        if (ExistingShortcutDirectory() is not null) return;
        var desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var shortcutPath = Path.Combine(desktopDirectory, "小鹅面单打印助手.lnk");
        if (string.IsNullOrWhiteSpace(shortcutPath)) return;
        var answer = MessageBox.Show("是否在桌面创建“小鹅面单打印助手”快捷方式？", "创建桌面快捷方式", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath)) throw new InvalidOperationException("无法获取当前程序路径。");
            // The shortcut is written through the late-bound WScript.Shell COM object. Any
            // failure, including a missing process path, ends in the catch as a warning box rather
            // than an exception.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("无法创建 Windows 快捷方式服务。")) ?? throw new InvalidOperationException("无法创建 Windows 快捷方式服务。");
            var shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;
            shortcut.Description = "小鹅面单打印助手";
            shortcut.IconLocation = exePath;
            shortcut.Save();
        }
        catch (Exception ex) { MessageBox.Show("桌面快捷方式创建失败：" + ex.Message, "小鹅面单打印助手", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    public async void Logout()
    {
        // The flag is set before the close so the Closed handler skips Shutdown. It is cleared
        // before the login dialog, so the next main window shuts the app down when closed.
        _switchingWindows = true;
        await _sessionStore.ClearAsync();
        MainWindow?.Close();
        MainWindow = null;
        _switchingWindows = false;
        await ShowLoginWindowAsync();
    }

    public void ExpireSession(string message)
    {
        // Exchange returns the old value, so only the caller that changes 0 to 1 goes on.
        if (Interlocked.Exchange(ref _sessionExpiryHandled, 1) != 0)
        {
            return;
        }

        // BeginInvoke queues the work on the UI thread, because callers may be on background
        // threads.
        Dispatcher.BeginInvoke(async () => await ExpireSessionAsync(message));
    }

    private async Task ExpireSessionAsync(string message)
    {
        // A null, empty or whitespace message falls back to the default text.
        PromptSessionExpired(string.IsNullOrWhiteSpace(message) ? "登录已失效，请重新登录。" : message);
        _switchingWindows = true;
        await _sessionStore.ClearAsync();
        if (MainWindow is not null)
        {
            MainWindow.Close();
            MainWindow = null;
        }
        _switchingWindows = false;
        await ShowLoginWindowAsync();
    }

    private void PromptSessionExpired(string message)
    {
        // The main window owns the box only while it is visible; otherwise the box has no owner.
        var owner = MainWindow is { IsVisible: true } ? MainWindow : null;
        if (owner is null)
        {
            MessageBox.Show(message, "小鹅面单打印助手", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            MessageBox.Show(owner, message, "小鹅面单打印助手", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task ShowLoginWindowAsync()
    {
        var loginWindow = new LoginWindow(_authService);
        MainWindow = loginWindow;
        // ShowDialog blocks until the dialog closes. The expiry flag is reset only after that, so
        // a later expiry can be handled again.
        var ok = loginWindow.ShowDialog();
        Interlocked.Exchange(ref _sessionExpiryHandled, 0);

        // Cancelling the dialog, or closing it without a session, ends the application.
        if (ok != true || loginWindow.Session is null)
        {
            Shutdown();
            return;
        }

        // Only the token and its expiry are stored. At the next start the user is fetched again
        // through GetCurrentUserAsync.
        await _sessionStore.SaveAsync(new StoredSupplierSession(
            loginWindow.Session.AccessToken,
            loginWindow.Session.ExpiresAt));

        ShowMainWindow(
            loginWindow.Session.User,
            loginWindow.Session.AccessToken,
            loginWindow.Session.ExpiresAt);
    }

    private void ShowMainWindow(SupplierUser user, string accessToken, DateTimeOffset expiresAt)
    {
        var mainWindow = new MainWindow(user, accessToken, expiresAt);
        // Closing the main window by the user quits the app; closes during logout or expiry are
        // skipped by the flag.
        mainWindow.Closed += (_, _) =>
        {
            if (!_switchingWindows)
            {
                Shutdown();
            }
        };
        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
