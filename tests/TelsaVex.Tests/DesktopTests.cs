/*
 * Drives the Avalonia desktop client headlessly. Account and node row models are checked as joined
 * strings, and one test types an API key into MainWindow, clicks Connect and reads the account
 * cards it renders from the ApiStandIn fixture. The assembly attribute makes BuildAvaloniaApp the
 * headless app factory. The workspace collection keeps these tests from running in parallel with
 * the other classes in that collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using TelsaVex.Client.Models;
using TelsaVex.Core;
using TelsaVex.Desktop;

[assembly: AvaloniaTestApplication(typeof(TelsaVex.Tests.DesktopTests))]

namespace TelsaVex.Tests;

[Collection("workspace")]
public sealed class DesktopTests : IClassFixture<ApiStandIn>
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// An empty display name falls back to the account Name. A blocked reason replaces the status
    /// and disables launch. A non-launchable account without a reason shows the generic 不可启动.
    /// </summary>
    [Theory]
    [InlineData("店铺 A", true, "", false, "店铺 A|可启动|启动|True")]
    [InlineData("", false, "账号已被管理员停用", false, "shop-b-main|账号已被管理员停用|启动|False")]
    [InlineData("店铺 B", false, "", false, "店铺 B|不可启动|启动|False")]
    // A running account offers its window even if it was blocked since.
    [InlineData("店铺 B", false, "账号已被管理员停用", true, "店铺 B|运行中|打开窗口|True")]
    public void AccountRowSaysWhatTheAccountCanDo(string displayName, bool launchable, string reason, bool running, string expected)
    {
        var account = new AccountAssignment { Name = "shop-b-main", DisplayName = displayName, Launchable = launchable, BlockedReason = reason };
        // A session that was never started: disposing it would tell the server it closed.
        using var client = new WorkspaceApi("key", "device");
        // Only the running case builds a session, and that alone switches the row to 运行中 with the
        // 打开窗口 action.
        var session = running ? new StoreSession(client, new LaunchResponse(), true, false) : null;
        var row = new AccountRow(account, session);
        Assert.Equal(expected, $"{row.DisplayName}|{row.Status}|{row.ActionLabel}|{row.CanLaunch}");
    }

    /// <summary>
    /// Region, IP and the upper-cased protocol are joined with " · " only when each is non-empty,
    /// so an all-blank node gives an empty detail. An account whose node has no IP shows 未分配.
    /// </summary>
    [Theory]
    [InlineData("节点", "US", "10.0.0.1", "vmess", "出口 IP 10.0.0.1", "节点|US · 10.0.0.1 · VMESS")]
    [InlineData("", "", "", "", "出口 IP 未分配", "|")]
    public void NodeWordingSkipsBlankParts(string name, string region, string ip, string protocol, string exitIp, string expected)
    {
        var node = new NodeAssignment { Name = name, Region = region, Ip = ip, Protocol = protocol };
        var row = new NodeRow(node);
        Assert.Equal((exitIp, expected), (new AccountRow(new AccountAssignment { Node = node }, null).ExitIp, $"{row.DisplayName}|{row.Detail}"));
    }

    [AvaloniaFact]
    public async Task ConnectShowsTheAccountRows()
    {
        var window = new MainWindow();
        window.Show();
        // The key box is focused first so that KeyTextInput lands in it. The click is a press and
        // release at the button's centre, translated into window coordinates because headless
        // input is addressed to the window.
        window.FindControl<TextBox>("ApiKeyBox")!.Focus();
        window.KeyTextInput(ApiStandIn.Key);
        var connect = window.FindControl<Button>("ConnectButton")!;
        var point = connect.TranslatePoint(new Point(connect.Bounds.Width / 2, connect.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        // Connecting completes asynchronously, so the status text is polled every 50 ms for up to
        // about 10 s. UpdateLayout then realises the list containers before they are read.
        for (var i = 0; i < 200 && window.FindControl<TextBlock>("ConnectionStatus")!.Text != "已连接"; i++) await Task.Delay(50);
        window.UpdateLayout();
        // Each card becomes its distinct TextBlock texts joined by "|", plus whether its last
        // button is enabled. Each expected string therefore lists the name, status, masked account
        // details, exit IP, action label and launchability.
        var cards = window.FindControl<ListBox>("AccountList")!.GetRealizedContainers().Select(card =>
            string.Join("|", card.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Distinct()) + "|" +
            card.GetVisualDescendants().OfType<Button>().Last().IsEnabled);
        Assert.Equal([
            "店铺 A 主账号|可启动|shop-a · US · 店铺 A · sel***@shop-a.test|出口 IP 127.0.0.1|启动|True",
            "店铺 A 运营|可启动|shop-a · US · 店铺 A · ops***@shop-a.test|出口 IP 127.0.0.1|启动|True",
            "店铺 B 主账号|账号已被管理员停用|shop-b · DE · 店铺 B · sel***@shop-b.test|出口 IP 127.0.0.1|启动|False"], cards);
        // Closed is awaited with a 10 s limit, so a window that does not close after RequestExit
        // fails the test instead of hanging it.
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.SetResult();
        window.RequestExit();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
