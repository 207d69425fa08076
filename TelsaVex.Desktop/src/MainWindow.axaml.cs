/*
 * Drives the desktop workbench window: it creates a Workspace at startup, restores remembered
 * settings when the window opens, and routes button clicks and shortcuts into the workspace's
 * connect, refresh, launch, stop and update calls. Workspace events are posted to the UI thread,
 * where the node and account lists are rebuilt from its Assignments snapshot. The _busy flag, set
 * through SetBusy, keeps the save, connect, refresh, launch and update handlers from overlapping.
 * One shared cancellation source lets shutdown abort any in-flight call. Closing only minimizes
 * the window until RequestExit is called; after that, the workspace is disposed before the window
 * really closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using TelsaVex.Client.Models;
using TelsaVex.Core;

namespace TelsaVex.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null when the Workspace constructor throws, and every handler checks for that before
    /// using it.
    /// </summary>
    Workspace? _workspace;
    /// <summary>
    /// Carries a newer release from one update-button click to the next: null means the next click
    /// checks, and non-null means it downloads.
    /// </summary>
    ClientUpdateInfo? _update;
    /// <summary>
    /// Shared by all workspace calls and cancelled only in OnClosing during exit, so any operation
    /// started afterwards sees an already-cancelled token.
    /// </summary>
    readonly CancellationTokenSource _work = new();
    /// <summary>
    /// _settingsOpen starts true so the settings column shows before the first width check.
    /// _canClose lets the final Close pass through OnClosing, _exitRequested separates a real exit
    /// from a minimize, and _downloadingUpdate gates progress reports.
    /// </summary>
    bool _compact, _settingsOpen = true, _busy, _canClose, _closing, _exitRequested, _downloadingUpdate;
    /// <summary>
    /// When this marker file exists, settings were saved to the secure store and are restored when
    /// the window opens.
    /// </summary>
    static string RememberPath => Path.Combine(LocalState.Root, "remember-connection");

    public MainWindow()
    {
        InitializeComponent();
        // Handlers are attached before the workspace is created, so layout, shortcuts and close
        // handling still work if that creation throws.
        SizeChanged += (_, _) => UpdateLayoutForWidth();
        KeyDown += MainWindow_KeyDown;
        Closing += OnClosing;
        Opened += OnOpened;
        try
        {
            _workspace = new Workspace();
            DeviceIdText.Text = _workspace.DeviceId;
            // Both events are posted to the UI thread before any control is touched.
            _workspace.Changed += () => Dispatcher.UIThread.Post(ApplyAssignments);
            _workspace.StatusChanged += m => Dispatcher.UIThread.Post(() => SetStatus(m));
            // On macOS the bridge starts only after a successful connect (see Connect_Click); on
            // other systems it starts immediately.
            if (OperatingSystem.IsMacOS())
                BridgeStatus.Text = "连接后启用本机自动化 · 127.0.0.1:18765";
            else
                StartBridge();
        }
        catch (Exception e)
        {
            // Connecting is disabled because setup failed, and the exception message is shown as
            // an error.
            SetStatus(e.Message, true);
            ConnectButton.IsEnabled = false;
        }
        // Applies the compact or wide layout once up front, without waiting for a SizeChanged
        // event.
        UpdateLayoutForWidth();
    }

    /// <summary>
    /// Requests port 18765, but the status text shows the workspace's BridgePort value. A failure
    /// is caught and reported so the shop browser stays usable without the bridge.
    /// </summary>
    void StartBridge()
    {
        if (_workspace is null) return;
        try
        {
            _workspace.StartBridge(18765);
            BridgeStatus.Text = $"本机自动化 · 127.0.0.1:{_workspace.BridgePort}\n已启用访问令牌保护";
        }
        catch (Exception)
        {
            BridgeStatus.Text = "本机自动化未启动：请检查端口 18765 和系统网络权限。店铺浏览器仍可使用。";
        }
    }

    /// <summary>
    /// As an async void handler it catches its own exceptions. It returns early unless the marker
    /// file exists, so the secure store is only read after an earlier opt-in.
    /// </summary>
    async void OnOpened(object? sender, EventArgs e)
    {
        if (_workspace is null || !File.Exists(RememberPath)) return;
        try
        {
            var saved = await SecureSettings.LoadAsync();
            // Exit may have begun while the load was awaited; in that case the form is left
            // untouched.
            if (_closing || saved is null) return;
            ApiKeyBox.Text = saved.ApiKey;
            RememberKey.IsChecked = true;
            ProxyEnabled.IsChecked = saved.Proxy.Enabled;
            ProxyHost.Text = saved.Proxy.Host;
            ProxyPort.Text = saved.Proxy.Port.ToString();
            ProxyUsername.Text = saved.Proxy.Username;
            ProxyPassword.Text = saved.Proxy.Password;
            SetStatus("已从系统密钥环恢复设置，点击连接并同步。");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// A port that does not parse becomes 0. ValidateProxy then decides whether the settings are
    /// acceptable and throws if not, so every caller catches and shows its message.
    /// </summary>
    LocalSocks5ProxySettings ReadProxy()
    {
        var proxy = new LocalSocks5ProxySettings
        {
            Enabled = ProxyEnabled.IsChecked == true,
            Host = ProxyHost.Text?.Trim() ?? "",
            Port = int.TryParse(ProxyPort.Text, out var port) ? port : 0,
            Username = ProxyUsername.Text ?? "",
            Password = ProxyPassword.Text ?? ""
        };
        Workspace.ValidateProxy(proxy);
        return proxy;
    }

    /// <summary>
    /// Applies the proxy to the workspace first, then either stores the key and proxy or clears
    /// earlier stored settings. The marker is written only after the secure save succeeds, so a
    /// failed save leaves no marker pointing at missing data.
    /// </summary>
    async Task SaveSettingsAsync()
    {
        var proxy = ReadProxy();
        if (_workspace is not null) _workspace.LocalProxy = proxy;
        if (RememberKey.IsChecked == true)
        {
            await SecureSettings.SaveAsync(new SavedSettings { ApiKey = ApiKeyBox.Text?.Trim() ?? "", Proxy = proxy });
            LocalState.WritePrivate(RememberPath, "1");
        }
        else if (File.Exists(RememberPath))
        {
            await SecureSettings.DeleteAsync();
            File.Delete(RememberPath);
        }
    }

    async void SaveSettings_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            await SaveSettingsAsync();
            SetStatus(RememberKey.IsChecked == true ? "已保存到系统密钥环，下次启动可恢复。" : "设置已应用于本次运行。不会保存 API Key 或代理密码。");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Checks the key, applies the proxy, connects, updates the UI, then saves settings. A save
    /// failure is reported but does not undo the connection.
    /// </summary>
    async void Connect_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy || _workspace is null) return;
        var key = ApiKeyBox.Text?.Trim();
        if (string.IsNullOrEmpty(key)) { SetStatus("请输入客户端 API Key。", true); ApiKeyBox.Focus(); return; }
        SetBusy(true, "正在连接 TelsaVex…");
        // A cancellation caused by exit is swallowed silently; any other failure, including a
        // cancellation while not closing, is shown as an error.
        try
        {
            _workspace.LocalProxy = ReadProxy();
            await _workspace.ConnectAsync(key, _work.Token);
            if (OperatingSystem.IsMacOS()) StartBridge();
            ApplyAssignments();
            ConnectionStatus.Text = "已连接";
            ConnectionStatus.Foreground = Brush.Parse("#8DD3B8");
            ConnectionDot.Fill = Brush.Parse("#8DD3B8");
            SetStatus("连接成功，可以启动店铺。");
            try { await SaveSettingsAsync(); }
            catch (Exception ex) { SetStatus("已连接。" + ex.Message, true); }
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Also reached through the Ctrl/Cmd+R shortcut, where the same connected and busy guards
    /// apply.
    /// </summary>
    async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        if (_workspace is not { Connected: true } || _busy) return;
        SetBusy(true, "正在刷新配置…");
        try { await _workspace.RefreshAsync(_work.Token); ApplyAssignments(); SetStatus("配置已同步。"); }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        finally { SetBusy(false); }
    }

    async void LaunchAccount_Click(object? sender, RoutedEventArgs e)
    {
        // The account id must be a uint in the button's Tag; any other tag makes the click do
        // nothing.
        if (_workspace is null || _busy || (sender as Button)?.Tag is not uint id) return;
        SetBusy(true, "正在启动店铺…");
        try
        {
            // An account that already has a session is focused instead of getting a second launch.
            var existing = _workspace.ForAccount(id);
            if (existing is not null)
            {
                await existing.FocusAsync();
            }
            else
            {
                // The proxy is re-read just before launching, so edits made since connecting take
                // effect; egress verification follows the checkbox.
                _workspace.LocalProxy = ReadProxy();
                await _workspace.LaunchAsync(id, true, VerifyEgress.IsChecked == true, _work.Token, null);
            }
            // The lists are refreshed in the finally below whether or not the launch succeeded, so
            // the running count matches the session table.
            SetStatus("店铺已打开。登录状态将在此账号的独立环境中保存。");
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        finally { SetBusy(false); ApplyAssignments(); }
    }

    /// <summary>
    /// Works in two steps driven by _update. For example, a latest version of 1.4.0 against a
    /// running 1.3.2 compares greater, so it is stored and the button switches to download. An
    /// equal or unparseable version leaves _update null, and the next click checks again.
    /// </summary>
    async void Update_Click(object? sender, RoutedEventArgs e)
    {
        if (_workspace is not { Connected: true } || _busy) return;
        SetBusy(true, _update is null ? "正在检查更新…" : "正在连接下载服务器…");
        try
        {
            if (_update is null)
            {
                var latest = await _workspace.CheckUpdateAsync(_work.Token);
                if (Version.TryParse(latest.LatestVersion, out var newer) && newer > Version.Parse(WorkspaceApi.Version))
                {
                    _update = latest;
                    UpdateButton.Content = $"下载并打开 {newer} 安装包";
                    SetStatus($"发现新版本 {newer}。点击下载按钮后会打开系统安装程序。");
                }
                else SetStatus($"当前已是最新版本（{WorkspaceApi.Version}）。");
                // This return still runs the outer finally, which clears the busy state.
                return;
            }
            // Set before the download so ShowDownloadProgress reacts only while it runs; the
            // finally below clears it and hides the bar.
            _downloadingUpdate = true;
            string path;
            try
            {
                path = await _workspace.DownloadUpdateAsync(
                    _update,
                    new Progress<InstallerDownloadProgress>(ShowDownloadProgress),
                    _work.Token);
            }
            catch (InstallerVerificationException)
            {
                // A verification failure drops the pending release, so the next click checks again
                // instead of re-downloading it.
                _update = null;
                UpdateButton.Content = "检查客户端更新";
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other failures keep _update, and the message names the current button text for a
                // retry. The trailing full stop is trimmed so the joined sentences do not double
                // it. Cancellations pass through unchanged.
                throw new InvalidOperationException($"{ex.Message.TrimEnd('。')}。点击“{UpdateButton.Content}”重新下载。", ex);
            }
            finally
            {
                _downloadingUpdate = false;
                DownloadProgress.IsVisible = false;
            }
            // Hands the installer to the system opener: open on macOS and xdg-open elsewhere. The
            // path goes in as a separate argument, with no shell involved.
            var opener = new System.Diagnostics.ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open")
            {
                UseShellExecute = false
            };
            opener.ArgumentList.Add(path);
            // The process handle is released at once; nothing waits for the installer.
            System.Diagnostics.Process.Start(opener)?.Dispose();
            _update = null;
            UpdateButton.Content = "检查客户端更新";
            SetStatus("安装包校验通过。请关闭工作舱后，在系统安装程序中完成更新。");
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Connecting and Verifying phases show an indeterminate bar; a null Percent shows as 0.
    /// </summary>
    void ShowDownloadProgress(InstallerDownloadProgress progress)
    {
        // Reports arriving after the download ended are dropped, so they cannot re-show the hidden
        // bar.
        if (!_downloadingUpdate) return;
        SetStatus(progress.Describe());
        DownloadProgress.IsVisible = true;
        DownloadProgress.IsIndeterminate =
            progress.Phase is InstallerDownloadPhase.Connecting or InstallerDownloadPhase.Verifying;
        DownloadProgress.Value = progress.Percent ?? 0;
    }

    /// <summary>
    /// Not guarded by _busy, so a shop can be closed while another operation runs. An account
    /// without a session is ignored.
    /// </summary>
    async void StopAccount_Click(object? sender, RoutedEventArgs e)
    {
        if (_workspace is null || (sender as Button)?.Tag is not uint id) return;
        var session = _workspace.ForAccount(id);
        if (session is null) return;
        try
        {
            await session.CloseAsync("user_closed");
            ApplyAssignments();
            SetStatus("店铺已关闭，代理和会话已释放。");
        }
        catch (Exception ex) { SetStatus(ex.Message, true); }
    }

    /// <summary>
    /// Rebuilds the node rows, then leaves the account rows to the filter so the current search
    /// text survives refreshes.
    /// </summary>
    void ApplyAssignments()
    {
        if (_workspace is null) return;
        var snapshot = _workspace.Assignments;
        NodeList.ItemsSource = snapshot.Nodes.Select(n => new NodeRow(n)).ToArray();
        EmptyNodes.IsVisible = snapshot.Nodes.Count == 0;
        EmptyNodes.Text = "当前授权下暂无节点";
        AccountCountText.Text = $"{snapshot.Accounts.Count} 个账号 · {_workspace.Sessions.Count} 个运行中";
        RefreshButton.IsEnabled = !_busy && _workspace.Connected;
        UpdateAccountFilter();
    }

    void SearchBox_TextChanged(object? sender, TextChangedEventArgs e) => UpdateAccountFilter();

    /// <summary>
    /// Returns early while the named controls are still null. With an empty query every account is
    /// shown. Otherwise an account matches when its display name, platform, region, masked login or
    /// node IP contains the query, ignoring case; for example, "us" matches region "US-East". The
    /// launchable count covers all accounts, not only the visible ones.
    /// </summary>
    void UpdateAccountFilter()
    {
        if (AccountList is null || SearchBox is null) return;
        var accounts = _workspace?.Assignments.Accounts ?? new();
        var query = SearchBox.Text?.Trim() ?? "";
        var visible = accounts.Where(a => string.IsNullOrEmpty(query) ||
            new[] { a.DisplayName, a.Platform, a.Region, a.LoginUsernameMasked, a.Node.Ip }
                .Any(v => v.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new AccountRow(a, _workspace?.ForAccount(a.Id)))
            .ToArray();
        AccountList.ItemsSource = visible;
        AccountSummary.Text = $"显示 {visible.Length} 个账号 · {accounts.Count(a => a.Launchable)} 个可启动";
        EmptyAccounts.IsVisible = visible.Length == 0;
        EmptyAccountTitle.Text = accounts.Count == 0 ? "暂无店铺账号" : "没有匹配的账号";
        EmptyAccountMessage.Text = accounts.Count == 0
            ? (_workspace?.Connected == true ? "当前授权下暂无账号，请在 Web 工作舱分配。" : "连接并同步后，账号会显示在这里。")
            : "试试其他搜索词。";
    }

    /// <summary>
    /// Button states are recomputed from the busy, connection and closing flags on each call; once
    /// _closing is set, all three stay disabled.
    /// </summary>
    void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        ConnectButton.IsEnabled = !busy && _workspace is not null && !_closing;
        RefreshButton.IsEnabled = !busy && _workspace?.Connected == true && !_closing;
        UpdateButton.IsEnabled = !busy && _workspace?.Connected == true && !_closing;
        if (message is not null) SetStatus(message);
    }

    void SetStatus(string message, bool error = false)
    {
        OperationStatus.Text = message;
        OperationStatus.Foreground = Brush.Parse(error ? "#F0A39D" : "#A3A5A6");
        ToolTip.SetTip(OperationStatus, message);
    }

    /// <summary>
    /// Without an exit request, closing only minimizes the window. On exit it cancels the shared
    /// token and disposes the workspace, then sets _canClose and calls Close again, which this
    /// handler lets through. _closing keeps a repeated close during disposal from starting shutdown
    /// twice.
    /// </summary>
    async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_canClose) return;
        e.Cancel = true;
        if (!_exitRequested)
        {
            WindowState = WindowState.Minimized;
            return;
        }
        if (_closing) return;
        _closing = true;
        _work.Cancel();
        SetBusy(true, "正在关闭店铺并释放会话…");
        // The finally closes the window even if disposal throws.
        try { if (_workspace is not null) await _workspace.DisposeAsync(); }
        finally { _canClose = true; Close(); }
    }

    void SettingsToggleButton_Click(object? sender, RoutedEventArgs e)
    {
        _settingsOpen = !_settingsOpen;
        UpdateSettingsLayout();
    }

    void UpdateLayoutForWidth()
    {
        // Crossing 960 px resets the panel: open when wide, closed when compact. Resizing that
        // stays on one side keeps the user's toggle; 1200 to 900 closes it, while 900 to 940
        // leaves it as it was.
        var compact = Bounds.Width < 960;
        if (compact != _compact)
        {
            _compact = compact;
            _settingsOpen = !compact;
        }
        UpdateSettingsLayout();
    }

    void UpdateSettingsLayout()
    {
        if (BodyGrid is null || SettingsPanel is null || SettingsToggleButton is null) return;
        SettingsPanel.IsVisible = _settingsOpen;
        // Column 0 holds the settings panel: 270 px when open, 0 to collapse it.
        BodyGrid.ColumnDefinitions[0].Width = new GridLength(_settingsOpen ? 270 : 0);
        SettingsToggleButton.Content = _settingsOpen ? "收起设置" : "连接设置";
    }

    void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // The modifier must match exactly, so Ctrl or Cmd combined with Shift does nothing.
        if (e.KeyModifiers != modifier) return;
        if (e.Key == Key.F)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.R)
        {
            Refresh_Click(this, new());
            e.Handled = true;
        }
        else if (e.Key == Key.OemPipe || e.Key == Key.Oem5)
        {
            // The backslash key, reported as OemPipe or Oem5, toggles the settings panel.
            _settingsOpen = !_settingsOpen;
            UpdateSettingsLayout();
            e.Handled = true;
        }
        else if (e.Key == Key.Q)
        {
            RequestExit();
            e.Handled = true;
        }
    }

    void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Presses on title-bar buttons are left to the buttons.
        if (e.Source is Button) return;
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else BeginMoveDrag(e);
    }

    void ResizeGrip_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && WindowState == WindowState.Normal)
            BeginResizeDrag(WindowEdge.SouthEast, e);
    }

    void Minimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Maximize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    /// <summary>
    /// Goes through OnClosing, so it only minimizes unless an exit was requested.
    /// </summary>
    void Close_Click(object? sender, RoutedEventArgs e) => Close();
    void Exit_Click(object? sender, RoutedEventArgs e) => RequestExit();

    public void RestoreWorkbench()
    {
        // Does nothing once an exit has begun.
        if (_exitRequested) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void RequestExit()
    {
        if (_exitRequested) return;
        // Set before Close so OnClosing takes the shutdown path; repeated calls are ignored.
        _exitRequested = true;
        Close();
    }
}
