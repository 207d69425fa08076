/*
 * Picks and describes browser tabs for the agent API: lookup and close checks throw API errors for
 * a missing or last tab, and NextActive chooses which tab gets focus after one closes.
 */
using System.Text.Json.Serialization;

namespace EzBrowser.Core;

public sealed record AgentTab(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("opener_id")] string OpenerId);

public sealed class TabNotFoundException : AgentBridgeException
{
    public TabNotFoundException() : base(404, "tab_not_found", "标签页不存在或已关闭。") { }
}
public sealed class LastTabException : AgentBridgeException
{
    public LastTabException() : base(409, "last_tab", "不能关闭店铺的最后一个标签页。") { }
}

public static class AgentTabPolicy
{
    public static string? EffectiveActive(IReadOnlyList<string> tabIds, string? chosen) =>
        chosen is not null && tabIds.Contains(chosen) ? chosen : tabIds.LastOrDefault();

    public static AgentTab Find(IReadOnlyList<AgentTab> tabs, string tabId) =>
        tabs.FirstOrDefault(tab => tab.Id == tabId) ?? throw new TabNotFoundException();

    public static AgentTab EnsureClosable(IReadOnlyList<AgentTab> tabs, string tabId)
    {
        // Looked up first, so an unknown id reports tab_not_found even when one tab is open.
        AgentTab target = Find(tabs, tabId);
        if (tabs.Count < 2) throw new LastTabException();
        return target;
    }

    public static string? NextActive(IReadOnlyList<AgentTab> tabs, string closingId)
    {
        // Preference: the active tab if it isn't closing, then the closing tab's opener if still
        // open, then its left neighbour.
        string? active = tabs.FirstOrDefault(tab => tab.Active)?.Id;
        if (active is not null && active != closingId) return active;
        string? opener = tabs.FirstOrDefault(tab => tab.Id == closingId)?.OpenerId;
        if (opener is not null && opener != closingId &&
            tabs.Any(tab => tab.Id == opener)) return opener;
        int position = tabs.ToList().FindIndex(tab => tab.Id == closingId);
        List<AgentTab> remaining = tabs.Where(tab => tab.Id != closingId).ToList();
        if (remaining.Count == 0) return null;
        // With [a, b, c], closing b picks a; closing a gives position 0, clamped to index 0 of [b,
        // c], so b.
        return remaining[Math.Clamp(position - 1, 0, remaining.Count - 1)].Id;
    }

    public static object Response(string sessionId, IReadOnlyList<AgentTab> tabs,
        string? closedTabId = null) => closedTabId is null
            ? new { sessionId, activeTabId = tabs.FirstOrDefault(tab => tab.Active)?.Id, tabs }
            : new
            {
                sessionId,
                closedTabId,
                activeTabId = tabs.FirstOrDefault(tab => tab.Active)?.Id,
                tabs
            };
}
