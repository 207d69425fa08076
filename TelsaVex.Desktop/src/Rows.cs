/*
 * View models that turn assignment records into the text and colors of the window's account and
 * node cards. An AccountRow counts as running whenever it was given a StoreSession, and that one
 * fact decides its status, colors, button label and CanLaunch ahead of the account's launchable
 * flag.
 */
using Avalonia.Media;
using TelsaVex.Client.Models;
using TelsaVex.Core;

namespace TelsaVex.Desktop;

/// <summary>One account card of the window's list.</summary>
public sealed class AccountRow(AccountAssignment account, StoreSession? session)
{
    public uint Id => account.Id;
    public string DisplayName => string.IsNullOrWhiteSpace(account.DisplayName) ? account.Name : account.DisplayName;
    /// <summary>
    /// Blank parts are dropped before joining, so platform "A", an empty region, store "B" and an
    /// empty login give "A · B".
    /// </summary>
    public string Detail => string.Join(" · ", new[] { account.Platform, account.Region, account.StoreName, account.LoginUsernameMasked }
        .Where(part => !string.IsNullOrWhiteSpace(part)));
    public bool Running => session is not null;
    public string Status => Running ? "运行中"
        : account.Launchable ? "可启动"
        : string.IsNullOrWhiteSpace(account.BlockedReason) ? "不可启动" : account.BlockedReason;
    public IBrush StatusBackground => Brush.Parse(Running ? "#28312E" : account.Launchable ? "#2B2D30" : "#3A2A28");
    public IBrush StatusForeground => Brush.Parse(Running ? "#8DD3B8" : account.Launchable ? "#D5D6D3" : "#F0A39D");
    public string ExitIp => string.IsNullOrWhiteSpace(account.Node.Ip) ? "出口 IP 未分配" : "出口 IP " + account.Node.Ip;
    public string ActionLabel => Running ? "打开窗口" : "启动";
    /// <summary>
    /// True while running even if the account is no longer launchable, so the button can still open
    /// the existing window.
    /// </summary>
    public bool CanLaunch => Running || account.Launchable;
}

/// <summary>One node card of the nodes tab.</summary>
public sealed class NodeRow(NodeAssignment node)
{
    public string DisplayName => string.IsNullOrWhiteSpace(node.Name) ? node.Ip : node.Name;
    /// <summary>
    /// An empty protocol stays empty after upper-casing and is dropped like any other blank part.
    /// </summary>
    public string Detail => string.Join(" · ", new[] { node.Region, node.Ip, node.Protocol.ToUpperInvariant() }
        .Where(part => !string.IsNullOrWhiteSpace(part)));
}
