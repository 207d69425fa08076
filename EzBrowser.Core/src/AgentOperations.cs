/*
 * Drives the agent's current page tab of a Chromium browser over a CDP connection. Each call lists
 * the page targets and settles which tab the agent is on, then attaches to that target once and
 * caches the session id. It then evaluates JavaScript or sends Input, Page or DOM commands on that
 * session, and most calls end by storing the page's URL and title. Acting calls run between
 * markAgent and markHuman through ActorScope. Navigation URLs pass options.CheckNavigation first,
 * scripts must match an allowed SHA-256 digest and go into a bounded audit list, and uploads must
 * lie under an upload root. Refusals are AgentBridgeExceptions carrying the status the bridge
 * answers with.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace EzBrowser.Core;

/// <summary>What an agent does in a store browser, on its page targets over CDP.</summary>
public sealed class AgentOperations(CdpClient cdp, AgentSessionOptions options, Action<string> onBlocked,
    Func<CancellationToken, Task<string>> readEpoch, Func<CancellationToken, Task> markAgent,
    Func<CancellationToken, Task> markHuman)
{
    // Page targets in the order they were first seen, for AgentTabPolicy's "left neighbour" and "last tab".
    private readonly List<string> _order = [];
    /// <summary>
    /// Maps a target id to its flattened CDP session id. Its lock also guards _order.
    /// </summary>
    private readonly Dictionary<string, string> _sessions = [];
    /// <summary>
    /// At most 50 entries, oldest first.
    /// </summary>
    private readonly List<string> _audit = [];
    /// <summary>
    /// The target id the agent works on, or null until TabListAsync settles one or after its last
    /// tab closed.
    /// </summary>
    private string? _active;
    /// <summary>
    /// The last URL and title read from the page by Remember, empty until SetInitialPage or a first
    /// result.
    /// </summary>
    private string _url = "", _title = "";

    public string CurrentUrl => _url;
    public string CurrentTitle => _title;
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate while evaluations keep adding
    /// entries.
    /// </summary>
    public IEnumerable<string> ScriptAudit { get { lock (_audit) return _audit.ToArray(); } }

    /// <summary>
    /// Sets only the URL; the title stays empty until a page read.
    /// </summary>
    public void SetInitialPage(string url) => _url = url;

    /// <summary>
    /// Raises the agent's current tab without marking the agent as actor and without a cancellation
    /// token.
    /// </summary>
    public async Task FocusAsync() =>
        await cdp.SendAsync("Page.bringToFront", null, await PageSessionAsync(CancellationToken.None));

    /// <summary>
    /// Checks the URL against policy, then navigates the current tab and waits for the new document
    /// when there is one. It answers with the page's URL and title.
    /// </summary>
    public async Task<object> NavigateAsync(AgentNavigateRequest request, CancellationToken token)
    {
        // A refused URL never reaches the page.
        string reason = options.CheckNavigation(request.Url);
        // An empty reason means the URL is allowed.
        if (reason.Length > 0)
        {
            // The caller is told the reason before the request is refused.
            onBlocked(reason);
            throw new AgentBridgeException(403, "navigation_blocked", $"导航被店铺策略拒绝（{reason}）。");
        }
        // The scope marks the agent as actor until the method leaves, on success or on an
        // exception alike.
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        string session = await PageSessionAsync(token);
        // The epoch is read before navigating so that LoadedAsync can tell when it changes.
        string before = await readEpoch(token);
        // The reply arrives before the page has loaded; the wait for loading follows.
        JsonElement reply = await cdp.SendAsync("Page.navigate", new { url = request.Url }, session, token);
        // Page.navigate reports a failure such as an unreachable host in errorText rather than as
        // a CDP error; a non-empty text becomes 502.
        if (reply.TryGetProperty("errorText", out JsonElement error) && error.GetString() is { Length: > 0 } text)
            throw new AgentBridgeException(502, "navigation_failed", $"页面打开失败：{text}");
        // Only a new document has a loader; a same-document navigation is done already.
        if (reply.TryGetProperty("loaderId", out _)) await LoadedAsync(session, before, token);
        // Read after loading, so the URL and title are the new page's, including any redirect.
        return await ResultAsync(session, token);
    }

    /// <summary>
    /// The extension's navigation epoch moves once the navigation commits; from then on the
    /// document's readyState is the new page's.
    /// </summary>
    private async Task LoadedAsync(string session, string before, CancellationToken token)
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // An overall 30-second limit, which the caller's token can still cut short.
        limit.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            while (true)
            {
                try
                {
                    // Both must hold: the old page's readyState is already "complete", so a
                    // changed epoch shows the document is the new one. A script_failed error from
                    // RunAsync is not caught here and ends the wait.
                    if (await readEpoch(limit.Token) != before &&
                        (await RunAsync(session, "document.readyState", limit.Token)).GetString() == "complete") return;
                }
                // The old document's context goes away while the new one commits.
                catch (InvalidOperationException) { }
                // Polls every 100 ms, so about 300 rounds at most before the limit.
                await Task.Delay(100, limit.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the 30-second limit becomes 504; a cancelled caller sees the
            // OperationCanceledException itself.
            throw new AgentBridgeException(504, "navigation_timeout", "页面在 30 秒内没有加载完成。");
        }
    }

    /// <summary>
    /// Hashes the exact script text and compares it with the allowed digests; only on a match does
    /// it run the script on the current tab.
    /// </summary>
    public async Task<object> EvaluateAsync(AgentEvaluateRequest request, CancellationToken token)
    {
        // Lowercase hex SHA-256 of the UTF-8 bytes, so a single changed character gives a
        // different digest.
        string sha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.Script)));
        // Case-insensitive, so allowed digests written in uppercase hex still match.
        bool allowed = options.AllowedScriptSha256().Contains(sha, StringComparer.OrdinalIgnoreCase);
        lock (_audit)
        {
            // Recorded before the check fails, so refused scripts are audited too. The entry keeps
            // the time, the digest and the verdict, but not the script.
            _audit.Add($"{DateTimeOffset.UtcNow:O} {sha} {(allowed ? "allowed" : "refused")}");
            // The session state shows the last 50; older entries are not kept.
            if (_audit.Count > 50) _audit.RemoveAt(0);
        }
        // The refusal comes before the actor mark, so a refused script never changes who acts.
        if (!allowed) throw new AgentBridgeException(403, "script_not_allowed", "脚本摘要不在允许列表中。");
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        // Promises are awaited and the value comes back as JSON. A result without a value, such as
        // undefined, arrives as a default element.
        JsonElement result = await RunAsync(await PageSessionAsync(token), request.Script, token);
        // A script that ends in undefined answers null.
        return new { options.SessionId, Sha256 = sha, Result = result.ValueKind == JsonValueKind.Undefined ? (object?)null : result };
    }

    /// <summary>
    /// Scrolls the element to the middle of the view and takes the centre of its bounding box. It
    /// then sends real mouse events at that point.
    /// </summary>
    public async Task<object> ClickAsync(AgentElementRequest request, CancellationToken token)
    {
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        string session = await PageSessionAsync(token);
        JsonElement point = await OnElementAsync(session, request.Selector, request.Ref,
            "el.scrollIntoView({block: 'center', inline: 'center'}); const r = el.getBoundingClientRect(); " +
            "return {x: r.x + r.width / 2, y: r.y + r.height / 2};", token);
        // Viewport CSS pixels; for example a box at x 100, width 40, y 200, height 20 gives the
        // point (120, 210).
        double x = point.GetProperty("x").GetDouble(), y = point.GetProperty("y").GetDouble();
        // Real input events, as a person's click; the middle button opens a link in a new tab.
        string button = request.NewTab ? "middle" : "left";
        await cdp.SendAsync("Input.dispatchMouseEvent", new { type = "mouseMoved", x, y }, session, token);
        // A press followed by a release with clickCount 1 makes a single click; a press alone
        // would leave the button held down.
        foreach (string type in new[] { "mousePressed", "mouseReleased" })
            await cdp.SendAsync("Input.dispatchMouseEvent", new { type, x, y, button, clickCount = 1 }, session, token);
        return await ResultAsync(session, token);
    }

    /// <summary>
    /// Focuses the element, then inserts the text at the focused element as one insertion. The
    /// existing value is not cleared first.
    /// </summary>
    public async Task<object> TypeAsync(AgentTypeRequest request, CancellationToken token)
    {
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        string session = await PageSessionAsync(token);
        await OnElementAsync(session, request.Selector, request.Ref, "el.focus(); return true;", token);
        // Inserts the text as a single insertion, without a keystroke for each character.
        await cdp.SendAsync("Input.insertText", new { text = request.Text }, session, token);
        return await ResultAsync(session, token);
    }

    /// <summary>
    /// Chooses the option whose value equals the requested one exactly. It then fires bubbling
    /// input and change events so the page's listeners see the change.
    /// </summary>
    public async Task<object> SelectAsync(AgentSelectRequest request, CancellationToken token)
    {
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        string session = await PageSessionAsync(token);
        // The value is embedded as a JSON string literal, so quotes in it stay inside the string.
        JsonElement chosen = await OnElementAsync(session, request.Selector, request.Ref,
            $"const v = {Js(request.Value)}; if (!Array.from(el.options || []).some(o => o.value === v)) return false; " +
            "el.value = v; el.dispatchEvent(new Event('input', {bubbles: true})); " +
            "el.dispatchEvent(new Event('change', {bubbles: true})); return true;", token);
        // false means no option matched, or the element has no options at all; a missing element
        // already threw element_not_found.
        if (chosen.ValueKind != JsonValueKind.True)
            throw new AgentBridgeException(404, "option_not_found", "下拉框中没有该选项。");
        return await ResultAsync(session, token);
    }

    /// <summary>
    /// Brings an element into view when a selector or ref is given, or else scrolls the window by X
    /// and Y. It then reports the window's scroll offsets.
    /// </summary>
    public async Task<object> ScrollAsync(AgentScrollRequest request, CancellationToken token)
    {
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        string session = await PageSessionAsync(token);
        // An element scrolled inside a nested container can leave the reported window offsets
        // unchanged.
        if (request.Selector is { Length: > 0 } || request.Ref is { Length: > 0 })
            await OnElementAsync(session, request.Selector, request.Ref, "el.scrollIntoView({block: 'center'}); return true;", token);
        else await RunAsync(session, $"window.scrollBy({request.X}, {request.Y})", token);
        // Read after scrolling, so the answer shows where the window ended up.
        JsonElement at = await RunAsync(session, "({x: scrollX, y: scrollY})", token);
        return new { options.SessionId, ScrollX = at.GetProperty("x").GetDouble(), ScrollY = at.GetProperty("y").GetDouble() };
    }

    /// <summary>
    /// Polls a condition until it holds or TimeoutMs passes. Text takes precedence over url, and
    /// url over an element.
    /// </summary>
    public async Task<object> WaitAsync(AgentWaitRequest request, CancellationToken token)
    {
        // With no text, url, selector or ref, Find throws 400 element_required before any wait
        // starts.
        string check = request.Text is { Length: > 0 } text ? $"(document.body?.innerText ?? '').includes({Js(text)})"
            : request.Url is { Length: > 0 } url ? $"location.href.includes({Js(url)})"
            : $"!!{Find(request.Selector, request.Ref)}";
        // Marks the agent for the whole wait, so page activity during it stays out of the person's
        // recording.
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A negative TimeoutMs counts as 0.
        limit.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(0, request.TimeoutMs)));
        try
        {
            while (true)
            {
                // The current tab is looked up again each round, so the wait follows a tab change.
                string session = await PageSessionAsync(limit.Token);
                try
                {
                    // The final read uses the caller's token rather than the limit, so a match
                    // found just before the timeout still gets its answer.
                    if ((await RunAsync(session, check, limit.Token)).ValueKind == JsonValueKind.True)
                        return await ResultAsync(session, token);
                }
                // A page mid-navigation has no context to ask; the next round asks the new one.
                catch (InvalidOperationException) { }
                // 100 ms between rounds.
                await Task.Delay(100, limit.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the request's own limit becomes 408; the caller's cancellation passes through.
            throw new AgentBridgeException(408, "wait_timeout", "等待超时，条件没有出现。");
        }
    }

    /// <summary>
    /// Resolves and checks every path before touching the page, then sets them on a file input.
    /// </summary>
    public async Task<object> UploadAsync(AgentUploadRequest request, CancellationToken token)
    {
        // Holds the full paths actually sent to the page.
        List<string> files = [];
        foreach (string file in request.Files)
        {
            // A relative path resolves against the first root: roots ["/data/up"] and "a.pdf" give
            // "/data/up/a.pdf". With no roots the check below sees an empty list, so every file is
            // refused.
            string full = options.UploadRoots.Count > 0 ? Path.GetFullPath(file, options.UploadRoots[0]) : Path.GetFullPath(file);
            // The root loses any trailing separator and gets exactly one, so "/data/up" does not
            // admit "/data/upload/x". The comparison is ordinal and so case-sensitive.
            if (!options.UploadRoots.Any(root => full.StartsWith(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                throw new AgentBridgeException(403, "upload_outside_root", "只能上传会话上传目录中的文件。");
            // Existence is checked only after the path passed the root check.
            if (!File.Exists(full)) throw new AgentBridgeException(404, "upload_file_not_found", $"上传文件不存在：{file}");
            files.Add(full);
        }
        // Reached only once every file has passed, so a batch with one bad path sends nothing.
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        string session = await PageSessionAsync(token);
        // Returns the remote object rather than its value, so an objectId is available for the DOM
        // call.
        JsonElement element = await RunAsync(session, Find(request.Selector, request.Ref), token, byValue: false);
        // A null query result carries no objectId, so a missing element lands here.
        if (!element.TryGetProperty("objectId", out JsonElement objectId))
            throw new AgentBridgeException(404, "element_not_found", "页面上没有找到该元素。");
        // Only the full paths checked above are sent.
        await cdp.SendAsync("DOM.setFileInputFiles", new { files, objectId = objectId.GetString() }, session, token);
        // The answer names files only, without their directories.
        return new { options.SessionId, Files = files.Select(Path.GetFileName) };
    }

    /// <summary>
    /// Only reads the page, so it does not mark the agent as actor.
    /// </summary>
    public async Task<object> PageAsync(CancellationToken token)
    {
        string session = await PageSessionAsync(token);
        // The text is cut to at most 100000 UTF-16 code units of the body's innerText.
        JsonElement page = await RunAsync(session,
            "({url: location.href, title: document.title, text: (document.body?.innerText ?? '').slice(0, 100000)})", token);
        // Also refreshes CurrentUrl and CurrentTitle.
        Remember(page);
        return new { options.SessionId, Url = _url, Title = _title, Text = page.GetProperty("text").GetString() };
    }

    /// <summary>
    /// snapshot_v1: the visible actionable elements, each marked with a data-agent-ref attribute that
    /// later requests name as ref. Each snapshot numbers them afresh.
    /// </summary>
    public async Task<object> SnapshotAsync(CancellationToken token)
    {
        // Clears old refs first, so a ref from an earlier snapshot no longer matches anything.
        // Refs are numbered e1, e2, … in document order. Hidden inputs are skipped, and so are
        // zero-size elements other than file inputs. Password values are left empty.
        string session = await PageSessionAsync(token);
        JsonElement page = await RunAsync(session, """
            (() => {
              document.querySelectorAll('[data-agent-ref]').forEach(el => el.removeAttribute('data-agent-ref'));
              const elements = [];
              for (const el of document.querySelectorAll('a[href], button, input, select, textarea, summary, [role=button], [role=link], [contenteditable=true], [onclick]')) {
                const r = el.getBoundingClientRect();
                if (el.type === 'hidden' || (el.type !== 'file' && r.width === 0 && r.height === 0)) continue;
                const ref = 'e' + (elements.length + 1);
                el.setAttribute('data-agent-ref', ref);
                const name = el.getAttribute('aria-label') || el.labels?.[0]?.innerText || el.innerText || el.placeholder || el.name || '';
                elements.push({ref, tag: el.tagName.toLowerCase(), type: el.type || '', name: name.trim().slice(0, 100),
                  value: 'value' in el && el.type !== 'password' ? String(el.value) : '', href: el.href || '',
                  options: el.options ? Array.from(el.options, o => o.value) : []});
              }
              return {url: location.href, title: document.title, elements};
            })()
            """, token);
        // Also refreshes CurrentUrl and CurrentTitle.
        Remember(page);
        // The elements are passed on as the page returned them.
        return new { options.SessionId, Version = "snapshot_v1", Url = _url, Title = _title, Elements = page.GetProperty("elements") };
    }

    /// <summary>
    /// Captures the current tab as PNG and decodes the base64 data into raw bytes.
    /// </summary>
    public async Task<AgentScreenshotResponse> ScreenshotAsync(CancellationToken token)
    {
        JsonElement shot = await cdp.SendAsync("Page.captureScreenshot", new { format = "png" }, await PageSessionAsync(token), token);
        return new AgentScreenshotResponse { SessionId = options.SessionId, Data = Convert.FromBase64String(shot.GetProperty("data").GetString()!) };
    }

    /// <summary>
    /// Read-only: it neither marks the agent nor attaches to a tab.
    /// </summary>
    public async Task<object> TabsAsync(CancellationToken token) => AgentTabPolicy.Response(options.SessionId, await TabListAsync(token));

    /// <summary>
    /// Checks the tab against the list, brings it to the front and makes it the agent's tab. It
    /// answers with the same list, only the active flag moved.
    /// </summary>
    public async Task<object> ActivateTabAsync(string tabId, CancellationToken token)
    {
        List<AgentTab> tabs = await TabListAsync(token);
        AgentTabPolicy.Find(tabs, tabId);
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        // Reuses a cached session when the target was attached before.
        string session = await AttachAsync(tabId, token);
        await cdp.SendAsync("Page.bringToFront", null, session, token);
        // Set only after bringToFront succeeds, so a failure leaves the agent on its previous tab.
        _active = tabId;
        // Refreshes the stored URL and title; its answer is not used.
        await ResultAsync(session, token);
        // Built from the list read before, with only the active flag moved.
        return AgentTabPolicy.Response(options.SessionId, tabs.Select(tab => tab with { Active = tab.Id == tabId }).ToList());
    }

    /// <summary>
    /// Picks the next tab from the list read before the close, then closes the target and switches
    /// to that next tab.
    /// </summary>
    public async Task<object> CloseTabAsync(string tabId, CancellationToken token)
    {
        List<AgentTab> tabs = await TabListAsync(token);
        AgentTabPolicy.EnsureClosable(tabs, tabId);
        await using IAsyncDisposable acting = await AgentActsAsync(token);
        string? next = AgentTabPolicy.NextActive(tabs, tabId);
        // Sent on the browser connection rather than a page session.
        await cdp.SendAsync("Target.closeTarget", new { targetId = tabId }, null, token);
        // Dropping the cached session means a target that reappears is attached afresh.
        lock (_sessions) _sessions.Remove(tabId);
        // null when no tab is left; a later TabListAsync then settles the active tab anew.
        _active = next;
        if (next is not null)
        {
            string session = await AttachAsync(next, token);
            await cdp.SendAsync("Page.bringToFront", null, session, token);
            await ResultAsync(session, token);
        }
        // Chromium may still list the closing tab for a moment, so the answer is built from the list read before.
        return AgentTabPolicy.Response(options.SessionId,
            tabs.Where(tab => tab.Id != tabId).Select(tab => tab with { Active = tab.Id == next }).ToList(), tabId);
    }

    /// <summary>
    /// A person's input during a relay handoff, as DevTools Input events ({"type":"mousePressed","x":..,
    /// "y":..,"button":"left","clickCount":1}, {"type":"keyDown","key":..}, …); the whole batch is
    /// checked before any of it is sent.
    /// </summary>
    public async Task<object> DispatchInputAsync(IReadOnlyList<JsonElement> events, CancellationToken token)
    {
        // Every event's type is mapped first. A non-object item or an unknown type throws 400
        // before markHuman runs or anything is sent.
        List<string> methods = events.Select(item =>
            (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("type", out JsonElement type) ? type.GetString() : null) switch
            {
                "mouseMoved" or "mousePressed" or "mouseReleased" or "mouseWheel" => "Input.dispatchMouseEvent",
                "keyDown" or "keyUp" or "rawKeyDown" or "char" => "Input.dispatchKeyEvent",
                _ => throw new AgentBridgeException(400, "input_event_invalid", "不支持的输入事件。")
            }).ToList();
        // Marks the person as actor, with no scope restoring the agent afterwards.
        await markHuman(token);
        string session = await PageSessionAsync(token);
        // Events are sent in order, each passed as its own params object. A failure partway leaves
        // the earlier events applied.
        for (int i = 0; i < events.Count; i++) await cdp.SendAsync(methods[i], events[i], session, token);
        // Counts the batch as given, since reaching this line means every event was sent.
        return new { options.SessionId, Dispatched = events.Count };
    }

    /// <summary>JPEG frames of the active tab until onFrame answers false or the token ends.</summary>
    public async Task ScreencastFramesAsync(Func<ReadOnlyMemory<byte>, Task<bool>> onFrame, CancellationToken token)
    {
        // The session is fixed at the start, so a later tab change does not redirect this
        // screencast.
        string session = await PageSessionAsync(token);
        // Events arrive on the CDP client's side and wait in the channel until the loop below
        // reads them.
        Channel<JsonElement> frames = Channel.CreateUnbounded<JsonElement>();
        void OnEvent(JsonElement message)
        {
            // Only frames from this session are kept, so screencasts of other tabs do not mix in.
            if (message.TryGetProperty("method", out JsonElement method) && method.GetString() == "Page.screencastFrame" &&
                message.TryGetProperty("sessionId", out JsonElement from) && from.GetString() == session)
                frames.Writer.TryWrite(message.GetProperty("params"));
        }
        // Subscribed before startScreencast, so the first frame cannot be missed.
        cdp.EventReceived += OnEvent;
        try
        {
            // JPEG at quality 70.
            await cdp.SendAsync("Page.startScreencast", new { format = "jpeg", quality = 70 }, session, token);
            await foreach (JsonElement frame in frames.Reader.ReadAllAsync(token))
            {
                // Chromium sends the next frame only after this one is acknowledged.
                await cdp.SendAsync("Page.screencastFrameAck", new { sessionId = frame.GetProperty("sessionId").GetInt32() }, session, token);
                // The frame is acknowledged before onFrame runs, so the next frame can already be
                // on its way while this one is delivered.
                if (!await onFrame(Convert.FromBase64String(frame.GetProperty("data").GetString()!))) break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            // Unsubscribed first. stopScreencast is then sent without a token, so it still goes
            // out after cancellation, and any failure is ignored.
            cdp.EventReceived -= OnEvent;
            try { await cdp.SendAsync("Page.stopScreencast", null, session); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The agent is the actor until the returned scope ends, and the person again after it, so the extension
    /// leaves what the page does meanwhile out of a person's recording.
    /// </summary>
    private async Task<IAsyncDisposable> AgentActsAsync(CancellationToken token)
    {
        // If markAgent throws, no scope exists, so markHuman is not called.
        await markAgent(token);
        return new ActorScope(markHuman);
    }

    /// <summary>
    /// Restores the person as actor when the using scope in an acting method ends.
    /// </summary>
    private sealed class ActorScope(Func<CancellationToken, Task> markHuman) : IAsyncDisposable
    {
        /// <summary>
        /// Uses no token, so the person is marked again even when the request was cancelled.
        /// </summary>
        public async ValueTask DisposeAsync() => await markHuman(CancellationToken.None);
    }

    private async Task<List<AgentTab>> TabListAsync(CancellationToken token)
    {
        // Lists all targets; only those of type page count as tabs.
        JsonElement reply = await cdp.SendAsync("Target.getTargets", cancellationToken: token);
        Dictionary<string, JsonElement> pages = reply.GetProperty("targetInfos").EnumerateArray()
            .Where(target => target.GetProperty("type").GetString() == "page")
            .ToDictionary(target => target.GetProperty("targetId").GetString()!);
        // For example, if the order was [A, B] and the pages are now B and C, A is dropped and C
        // appended, giving [B, C].
        List<string> ids;
        lock (_sessions)
        {
            // Tabs that closed lose their place.
            _order.RemoveAll(id => !pages.ContainsKey(id));
            // Target.getTargets keeps no creation order, so a tab's place is when this list first saw it.
            _order.AddRange(pages.Keys.Where(id => !_order.Contains(id)));
            // A copy taken under the lock, used after it is released.
            ids = [.. _order];
        }
        // The agent stays on its tab while others open; it moves only when that tab closes or on ActivateTabAsync.
        string? active = _active = AgentTabPolicy.EffectiveActive(ids, _active);
        // A missing url or title becomes "", and so does a missing openerId.
        return ids.Select(id => new AgentTab(id, pages[id].GetProperty("url").GetString() ?? "", pages[id].GetProperty("title").GetString() ?? "",
            id == active, pages[id].TryGetProperty("openerId", out JsonElement opener) ? opener.GetString() ?? "" : "")).ToList();
    }

    /// <summary>
    /// Each call lists the targets again, so every page operation costs a Target.getTargets round
    /// trip. When no tab is active it fails with 409 no_page.
    /// </summary>
    private async Task<string> PageSessionAsync(CancellationToken token)
    {
        AgentTab tab = (await TabListAsync(token)).FirstOrDefault(tab => tab.Active)
            ?? throw new AgentBridgeException(409, "no_page", "店铺浏览器没有打开的页面。");
        return await AttachAsync(tab.Id, token);
    }

    /// <summary>
    /// Attaches at most once per target id as long as its session stays cached.
    /// </summary>
    private async Task<string> AttachAsync(string targetId, CancellationToken token)
    {
        lock (_sessions) if (_sessions.TryGetValue(targetId, out string? known)) return known;
        // flatten sends the page's commands over the same connection, addressed by session id.
        JsonElement reply = await cdp.SendAsync("Target.attachToTarget", new { targetId, flatten = true }, null, token);
        string session = reply.GetProperty("sessionId").GetString()!;
        lock (_sessions) _sessions[targetId] = session;
        return session;
    }

    /// <summary>
    /// Evaluates in the page and turns a thrown exception into 422 script_failed.
    /// </summary>
    private async Task<JsonElement> RunAsync(string session, string expression, CancellationToken token, bool byValue = true)
    {
        // awaitPromise resolves async expressions, and userGesture lets the page treat the call as
        // user-activated.
        JsonElement reply = await cdp.SendAsync("Runtime.evaluate",
            new { expression, awaitPromise = true, returnByValue = byValue, userGesture = true }, session, token);
        // The exception's description is preferred and the bare error text used otherwise.
        if (reply.TryGetProperty("exceptionDetails", out JsonElement error))
            throw new AgentBridgeException(422, "script_failed", error.TryGetProperty("exception", out JsonElement exception) &&
                exception.TryGetProperty("description", out JsonElement description) ? description.GetString() : error.GetProperty("text").GetString());
        JsonElement result = reply.GetProperty("result");
        // With byValue the JSON value comes back, or a default element whose kind is Undefined
        // when there is none. Without byValue the remote object descriptor comes back.
        return !byValue ? result : result.TryGetProperty("value", out JsonElement value) ? value : default;
    }

    /// <summary>Runs body with el bound to the element; body must return a non-null value.</summary>
    private async Task<JsonElement> OnElementAsync(string session, string? selector, string? reference, string body, CancellationToken token)
    {
        // Wraps body in an immediately called function; a missing element returns null before body
        // runs.
        JsonElement value = await RunAsync(session, $"(() => {{ const el = {Find(selector, reference)}; if (!el) return null; {body} }})()", token);
        // Also covers a body that returned nothing.
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            throw new AgentBridgeException(404, "element_not_found", "页面上没有找到该元素。");
        return value;
    }

    /// <summary>
    /// ref wins over selector. For example ref e3 becomes
    /// document.querySelector("[data-agent-ref=\"e3\"]").
    /// </summary>
    private static string Find(string? selector, string? reference) =>
        reference is { Length: > 0 } ? $"document.querySelector({Js($"[data-agent-ref=\"{reference}\"]")})"
        : selector is { Length: > 0 } ? $"document.querySelector({Js(selector)})"
        : throw new AgentBridgeException(400, "element_required", "需要 selector 或 ref 指明元素。");

    // A JSON string is also a JavaScript string literal.
    private static string Js(string value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Reads location and title, stores them and answers with them.
    /// </summary>
    private async Task<object> ResultAsync(string session, CancellationToken token)
    {
        Remember(await RunAsync(session, "({url: location.href, title: document.title})", token));
        return new { options.SessionId, Url = _url, Title = _title };
    }

    /// <summary>
    /// Expects an object with url and title properties, such as the ones PageAsync, SnapshotAsync
    /// and ResultAsync evaluate.
    /// </summary>
    private void Remember(JsonElement page)
    {
        // A null URL or title is stored as "".
        _url = page.GetProperty("url").GetString() ?? "";
        _title = page.GetProperty("title").GetString() ?? "";
    }
}
