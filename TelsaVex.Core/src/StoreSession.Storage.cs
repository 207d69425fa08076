/*
 * Keeps the browser's login state (cookies and localStorage for the policy's hosts) in step with a
 * server copy, and applies policy updates to the running browser. At launch
 * RestoreBrowserStateAsync downloads the server envelope and writes it into the browser.
 * Afterwards BrowserStateLoopAsync and CloseAsync call SaveBrowserStateAsync, which exports,
 * fingerprints and uploads the state against the last known revision. Export, import, save and
 * policy refresh each take _stateGate, so only one of them at a time touches the shared revision,
 * fingerprint, baseline and dirty-origin set. RefreshPolicyAsync sets PolicyUpdating while it
 * reinstalls policy, and during that window saves return early and agent calls are refused.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using EzBrowser.Core;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

namespace TelsaVex.Core;

public sealed partial class StoreSession
{
    /// <summary>
    /// Task of the periodic save loop, assigned by StartAsync once the session is ready.
    /// </summary>
    private Task? _stateSaves;
    /// <summary>
    /// Server revision this client last saw. It is sent with each save and replaced by the revision
    /// a save returns or a re-download reports.
    /// </summary>
    private uint _stateRevision;
    /// <summary>
    /// Fingerprint of the last confirmed upload. A save whose export has the same fingerprint is
    /// skipped; null forces the next save to upload, which is why import, merge adoption and policy
    /// changes reset it.
    /// </summary>
    private string? _stateFingerprint;
    /// <summary>
    /// Last state agreed with the server. Export passes it to BrowserStatePolicy.Compose as the
    /// baseline for merging.
    /// </summary>
    private BrowserStateSnapshot? _stateBase;
    /// <summary>
    /// True after a failed save, so the failure notice is raised once per failing streak and the
    /// recovery notice once when a save succeeds again.
    /// </summary>
    private bool _stateSaveFailing;
    /// <summary>
    /// Shows the signed-out notice once per signed-out streak; it is reset when a later export is
    /// signed in.
    /// </summary>
    private bool _signedOutNoticeShown;
    /// <summary>
    /// Single-slot lock that serialises export, import, save and policy refresh.
    /// </summary>
    private readonly SemaphoreSlim _stateGate = new(1, 1);
    /// <summary>
    /// Origins whose localStorage was written by an import. Each one must be read back completely
    /// before an export can succeed, and stays listed until an upload is confirmed.
    /// </summary>
    private readonly HashSet<string> _stateDirtyOrigins = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds a new backend on each call over the current browser's CDP connection and the
    /// profile's extension worker, so _browser must already be set.
    /// </summary>
    private ChromiumStorageStateBackend StorageBackend()
        => new(_browser!.Cdp, new ChromiumExtension(_browser!.Cdp, ProfilePreparer.ExtensionId, "worker.js"));

    private StorageStateService StorageService()
    {
        EnsureStorageReady();
        var origins = BrowserStatePolicy.Hosts(_launch.BrowserPolicy).Select(host => "https://" + host).ToArray();
        var backend = StorageBackend();
        return new StorageStateService(backend, new StorageStateOptions
        {
            SessionId = SessionId,
            AllowedOrigins = origins,
            EnsureReady = EnsureStorageReady,
            AcquireImportLease = Ownership.AcquireAgentLease,
            Events = Events
        });
    }

    /// <summary>
    /// Agent() is called only for its checks: it throws 409 session_not_ready when the session is
    /// not ready, is updating policy, is closing or has no running proxy. The 403 check comes
    /// second.
    /// </summary>
    private void EnsureStorageReady()
    {
        Agent();
        if (!_allowLogin) throw new AgentBridgeException(403, "login_not_authorized");
    }

    /// <summary>
    /// Holding the gate keeps the export from interleaving with a save, an import or a policy
    /// refresh.
    /// </summary>
    public async Task<object> ExportStorageAsync(AgentStorageExportRequest request, CancellationToken token)
    {
        await _stateGate.WaitAsync(token);
        try { return await StorageService().ExportAsync(request, token); }
        finally { _stateGate.Release(); }
    }

    /// <summary>
    /// Holds the gate for the whole import so a concurrent save cannot upload half-imported state.
    /// </summary>
    public async Task<object> ImportStorageAsync(AgentStorageImportRequest request, CancellationToken token)
    {
        await _stateGate.WaitAsync(token);
        try
        {
            var service = StorageService();
            // Validation throws before any origin is marked dirty or the fingerprint is cleared.
            StorageStateValidation.State(request.State);
            var hosts = BrowserStatePolicy.Hosts(_launch.BrowserPolicy);
            foreach (var origin in request.State.LocalStorage)
            {
                // Origins outside the policy hosts normalize to null and are not marked, so they
                // never force a read-back.
                var key = BrowserStatePolicy.NormalizeOrigin(origin.Origin, hosts);
                if (key is not null) _stateDirtyOrigins.Add(key);
            }
            // Clearing the fingerprint makes the next save upload even if the export happens to
            // match the last one.
            _stateFingerprint = null;
            return await service.ImportAsync(request, token);
        }
        finally { _stateGate.Release(); }
    }

    // Once per launch and fail-open: a failed download or restore keeps the
    // login state already present in the local profile.
    private async Task RestoreBrowserStateAsync(IProgress<string>? progress, CancellationToken token)
    {
        // Guest sessions keep nothing to restore; a session without a started browser has nowhere
        // to write.
        if (_ephemeral || _browser == null) return;
        BrowserStateEnvelope envelope;
        // Cancellation propagates. Any other download error is logged with a fixed generic
        // exception instead of the original, and launch continues on the local profile.
        try { envelope = await _api.GetBrowserStateAsync(SessionId, token); }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            ClientLog.Error("Browser state download failed", new InvalidOperationException("browser_state_operation_failed"));
            StatusChanged?.Invoke(BrowserStatePolicy.DownloadFailedMessage);
            return;
        }
        // The revision is recorded before any decision, so later saves are based on it even when
        // nothing is restored.
        _stateRevision = envelope.Revision;
        var now = DateTimeOffset.UtcNow;
        // Filter narrows the server state to the policy hosts as of now; an envelope without state
        // stays null.
        var state = envelope.State is null ? null : BrowserStatePolicy.Filter(envelope.State, BrowserStatePolicy.Hosts(_launch.BrowserPolicy), now);
        var session = BrowserStatePolicy.SessionCookieNames(_launch.BrowserPolicy, envelope);
        var local = BrowserStatePolicy.ReadLocalRevision(_profile);
        // The decision weighs the server envelope, the filtered state, the session cookie names
        // and the revision last written into the local profile.
        var decision = BrowserStatePolicy.DecideRestore(envelope, state, session, local);
        ClientLog.Info("Browser state", $"revision {envelope.Revision}: {decision}");
        if (decision is BrowserStatePolicy.RestoreDecision.NothingSaved or BrowserStatePolicy.RestoreDecision.SignedOut)
        {
            StatusChanged?.Invoke(BrowserStatePolicy.NothingSavedMessage);
            return;
        }
        if (decision is BrowserStatePolicy.RestoreDecision.AlreadyCurrent)
        {
            // The cloud copy is this browser's own state: record the baseline
            // for future merging, but don't rewrite it.
            _stateBase = state;
            StatusChanged?.Invoke(BrowserStatePolicy.AlreadyCurrentMessage);
            return;
        }
        // The baseline is set before writing, so later exports merge against the server copy even
        // if the writes below fail.
        _stateBase = state;
        progress?.Report("正在恢复团队登录状态…");
        try
        {
            // Cookies are written before localStorage. An empty cookie list skips the CDP call.
            if (state!.Cookies.Count > 0) await StorageBackend().WriteCookiesAsync(state.Cookies, token);
            var restored = state.LocalStorage.Count > 0 ? await RestoreLocalStorageAsync(state.LocalStorage, token) : 0;
            // The local revision advances only if the cookie write and the localStorage loop
            // return without throwing. Per-origin localStorage failures are absorbed inside the
            // loop and do not stop this.
            BrowserStatePolicy.WriteLocalRevision(_profile, envelope.Revision);
            // The payload carries the revision, who last updated it and when, the cookie count and
            // the number of restored origins.
            Events.Append("browser_state_restored", new { envelope.Revision, envelope.UpdatedBy, envelope.UpdatedAt, state.Cookies.Count, Origins = restored });
            StatusChanged?.Invoke(BrowserStatePolicy.RestoredMessage(envelope, now));
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            // Fail-open: a write error is logged generically and the browser keeps whatever it
            // already had.
            ClientLog.Error("Browser state restore failed", new InvalidOperationException("browser_state_operation_failed"));
            StatusChanged?.Invoke(BrowserStatePolicy.RestoreFailedMessage);
        }
    }

    // Restores each origin's localStorage; returns how many origins were restored.
    private async Task<int> RestoreLocalStorageAsync(IReadOnlyList<BrowserStateOrigin> origins, CancellationToken token)
    {
        // Counts successful origins. For example, with three origins where one returns -1 and one
        // throws, the result is 1.
        var restored = 0;
        foreach (var storage in origins)
        {
            try
            {
                // A negative count from the extension means its bootstrap page did not load for
                // that origin.
                var count = await ExtensionSession.RestoreLocalStorageAsync(_browser!.Cdp, storage.Origin, storage.Items, token);
                if (count >= 0) restored++;
                else ClientLog.Info("Browser state", $"localStorage restore skipped for {storage.Origin}: bootstrap page did not load");
            }
            catch (Exception exc) when (exc is not OperationCanceledException)
            {
                // One origin's failure is logged and the loop continues with the rest; only
                // cancellation escapes.
                ClientLog.Error("Browser state localStorage restore failed", new InvalidOperationException("browser_state_operation_failed"));
            }
        }
        return restored;
    }

    // ---- authenticated state transfer ----

    // Export: the whole cookie jar, then freshly read localStorage. A failed
    // localStorage read falls back to an empty set.
    private async Task<BrowserStateSnapshot> ExportBrowserStateAsync(CancellationToken token)
    {
        var cdp = _browser!.Cdp;
        var hosts = BrowserStatePolicy.Hosts(_launch.BrowserPolicy);
        var now = DateTimeOffset.UtcNow;
        // The cookie jar is read through CDP and narrowed to the policy hosts as of now.
        var jar = BrowserStatePolicy.CookiesFromCdp(await StorageBackend().ReadCookiesAsync(token), hosts, now);
        Dictionary<string, Dictionary<string, string>> live;
        // The extension reads localStorage for every https host origin. Only
        // InvalidOperationException falls back to an empty set; other errors reach the caller.
        try { live = await ExtensionSession.ExportLocalStorageAsync(cdp, hosts.Select(host => "https://" + host), token); }
        catch (InvalidOperationException) { live = []; }
        // Dirty (imported) origins must be read back completely, or the export is refused.
        var dirtyOrigins = _stateDirtyOrigins.ToArray();
        if (dirtyOrigins.Length > 0)
        {
            // Dirty origins are read again through the backend, and their values replace whatever
            // the extension returned. If any of them is missing, the 409 makes the save fail and
            // leaves them dirty.
            var refreshed = await StorageBackend().ReadLocalStorageAsync(dirtyOrigins, token);
            if (dirtyOrigins.Any(origin => !refreshed.ContainsKey(origin))) throw new AgentBridgeException(409, "storage_state_unavailable");
            foreach (var (origin, items) in refreshed) live[origin] = items;
        }
        // Compose joins cookies, live localStorage and the baseline into the snapshot to upload.
        return BrowserStatePolicy.Compose(jar, live, _stateBase, hosts, now);
    }

    // Periodic and at close. Skips quietly when signed out or unchanged. After
    // a merged save, the canonical cookies are adopted back into the browser.
    private async Task SaveBrowserStateAsync(string trigger, CancellationToken token)
    {
        // A cheap check before waiting on the gate. Guests, stopped browsers and sessions without
        // an acknowledged, settled policy never save.
        if (_ephemeral || _browser == null || _browser.Process.HasExited || !_launch.PolicyAcknowledged || _launch.PolicyUpdating) return;
        try
        {
            // Waiting happens inside the outer try, so cancellation while queued for the gate is
            // swallowed like any other cancellation.
            await _stateGate.WaitAsync(token);
            try
            {
                // Rechecked under the gate, because RefreshPolicyAsync clears the acknowledgement
                // before it waits for the gate.
                if (!_launch.PolicyAcknowledged || _launch.PolicyUpdating) return;
                var state = await ExportBrowserStateAsync(token);
                if (!BrowserStatePolicy.IsSignedIn(state.Cookies, BrowserStatePolicy.SessionCookieNames(_launch.BrowserPolicy)))
                {
                    if (!_signedOutNoticeShown) { _signedOutNoticeShown = true; StatusChanged?.Invoke(BrowserStatePolicy.SignedOutMessage); }
                    return;
                }
                _signedOutNoticeShown = false;
                // Identical exports give identical fingerprints, so a repeat interval tick costs
                // no upload.
                var fingerprint = BrowserStatePolicy.Fingerprint(state);
                if (fingerprint == _stateFingerprint) return;
                // The known revision goes along with the state; the result reports whether the
                // server merged, skipped or found it unchanged.
                var result = await _api.SaveBrowserStateAsync(SessionId, _stateRevision, state, token);
                // Any returned upload call counts as recovery, including a skipped one.
                if (_stateSaveFailing) { _stateSaveFailing = false; StatusChanged?.Invoke(BrowserStatePolicy.SavedMessage(DateTimeOffset.Now)); }
                // A server-side signed-out skip changes nothing locally: revision, fingerprint,
                // baseline and dirty origins stay as they were.
                if (result.Skipped == "signed_out") return;
                // Only a confirmed upload defines the new baseline and clears the export's
                // dirty origins; a loss deliberately leaves them dirty instead.
                _stateRevision = result.Revision;
                _stateFingerprint = fingerprint;
                _stateBase = state;
                _stateDirtyOrigins.Clear();
                // A merged result differs from what was sent, so the local profile revision is not
                // advanced here.
                if (!result.Merged) BrowserStatePolicy.WriteLocalRevision(_profile, result.Revision);
                if (!result.Unchanged) Events.Append("browser_state_saved", new { result.Revision, result.Merged, trigger, state.Cookies.Count, Origins = state.LocalStorage.Count });
                // At close the browser is about to be disposed, so the merged cookies are not
                // written back.
                if (result.Merged && trigger != "close") await AdoptMergedCookiesAsync(token);
            }
            finally { _stateGate.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // No message body leaves this scope.
            ClientLog.Error($"Browser state save failed ({trigger})", new InvalidOperationException("browser_state_operation_failed"));
            // The failure notice is raised only on the first failure of a streak; the flag is
            // cleared by the next successful upload call.
            if (!_stateSaveFailing)
            {
                _stateSaveFailing = true;
                StatusChanged?.Invoke(BrowserStatePolicy.SaveFailedMessage);
            }
        }
    }

    // After a merged save, re-download the canonical copy, write its cookies
    // back and take it as the new baseline.
    private async Task AdoptMergedCookiesAsync(CancellationToken token)
    {
        // Runs inside SaveBrowserStateAsync, which already holds the gate. Only cookies of the
        // merged copy are written back; its localStorage is not.
        var envelope = await _api.GetBrowserStateAsync(SessionId, token);
        if (envelope.State is null) return;
        // The same host and expiry filter as the launch restore is applied before anything is
        // written.
        var state = BrowserStatePolicy.Filter(envelope.State, BrowserStatePolicy.Hosts(_launch.BrowserPolicy), DateTimeOffset.UtcNow);
        if (state.Cookies.Count > 0) await StorageBackend().WriteCookiesAsync(state.Cookies, token);
        _stateRevision = envelope.Revision;
        _stateBase = state;
        // A null fingerprint makes the next save upload, even if the export now matches the
        // adopted copy.
        _stateFingerprint = null;
    }

    // Saves on a fixed interval rather than on page-lifecycle events.
    private async Task BrowserStateLoopAsync()
    {
        // Guest sessions never save, so no loop runs.
        if (_ephemeral) return;
        try
        {
            // First save promptly, then settle into the steady interval.
            await Task.Delay(BrowserStatePolicy.FirstSaveDelay, _lifetime.Token);
            using var timer = new PeriodicTimer(BrowserStatePolicy.SaveInterval);
            do
                await SaveBrowserStateAsync("interval", _lifetime.Token);
            while (await timer.WaitForNextTickAsync(_lifetime.Token));
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            // No message body leaves this scope.
            ClientLog.Error("Browser state loop failed", new InvalidOperationException("browser_state_operation_failed"));
        }
    }

    private async Task AcknowledgePolicyAsync(CancellationToken token)
    {
        // Acknowledging without an installed snapshot is an error.
        var snapshot = _launch.PolicySnapshot ?? throw new InvalidOperationException("policy_snapshot_required");
        // The acknowledgement is sent as applied. The local flag and the reporter
        // change only after the server accepts it.
        await _api.AckPolicyAsync(SessionId, snapshot, true, token);
        // This is reached only if the server call returned, so a failed acknowledgement leaves
        // saves paused and the reporter on its old version.
        _launch.PolicyAcknowledged = true;
        _navigationBlocks.UpdatePolicy(_launch.BrowserPolicy.Version, snapshot.Id);
    }

    // A policy update stops Agent/navigation while the signed bundle is synced.
    // The browser, profile and human login remain intact.
    private async Task RefreshPolicyAsync(PolicyHeartbeat heartbeat, CancellationToken token)
    {
        // The desired snapshot is already installed. It is acknowledged again only when the local
        // flag is false or the server reports a different applied id; when both match, nothing is
        // sent.
        if (heartbeat.DesiredSnapshotId == _launch.PolicySnapshot?.Id)
        {
            if (!_launch.PolicyAcknowledged || heartbeat.AppliedSnapshotId != heartbeat.DesiredSnapshotId)
                await AcknowledgePolicyAsync(token);
            return;
        }
        // Cleared before anything else, so saves and extension diagnostics pause for the rest of
        // the update.
        _launch.PolicyAcknowledged = false;
        var latest = await _api.GetPolicyAsync(SessionId, token);
        // Kept for rollback if installing the new snapshot fails.
        var previous = _launch.PolicySnapshot ?? throw new InvalidOperationException("policy_snapshot_required");
        PolicyDocument document;
        // On a validation failure the rejected snapshot is reported as not applied, a mandatory
        // rollout closes the session without awaiting it, and the original exception is rethrown
        // with its stack. PolicyAcknowledged stays false.
        try { document = PolicyRuntime.Validate(latest, _launch); }
        catch (Exception exc)
        {
            // Reports the rejected snapshot as not applied; failures of that report are ignored.
            try { await _api.AckPolicyAsync(SessionId, latest, applied: false, token); } catch { }
            // Mandatory rollout refuses unreadable policy.
            if (latest.Mandatory || heartbeat.Mandatory) CloseAsync("policy_invalid");
            ExceptionDispatchInfo.Capture(exc).Throw();
            return;
        }
        // The gate keeps saves, imports and exports out while the extension is being reconfigured.
        await _stateGate.WaitAsync(token);
        try
        {
            // While set, Agent() refuses every call and saves return early; the finally block
            // always clears it.
            _launch.PolicyUpdating = true;
            var extension = new ChromiumExtension(_browser!.Cdp, ProfilePreparer.ExtensionId, "worker.js");
            try
            {
                // Begin and Finish bracket installing the policy and reconfiguring the extension,
                // proxy port and, for login sessions, the login settings.
                await extension.BeginPolicyUpdateAsync(token);
                PolicyRuntime.Install(_launch, latest, document);
                await ExtensionSession.ConfigureAsync(_browser!.Cdp, _launch, _proxy!.LocalPort, token, update: true);
                if (_allowLogin) await ExtensionSession.ConfigureLoginAsync(_browser!.Cdp, _launch, token);
                await extension.FinishPolicyUpdateAsync(token);
            }
            catch (Exception exc)
            {
                // The negative acknowledgement is best effort; its own failure is ignored.
                try { await _api.AckPolicyAsync(SessionId, latest, applied: false, token); } catch { }
                if (latest.Mandatory || heartbeat.Mandatory)
                {
                    // A mandatory snapshot that cannot be applied ends the session. The finally
                    // block still clears PolicyUpdating and releases the gate.
                    CloseAsync("mandatory_policy_failed");
                    ExceptionDispatchInfo.Capture(exc).Throw();
                }
                // Keep old machinery; a later heartbeat retries the same desired snapshot.
                try
                {
                    // Rollback repeats the same sequence with the previous snapshot. If the
                    // rollback fails too, the session closes and the error propagates.
                    await extension.BeginPolicyUpdateAsync(token);
                    PolicyRuntime.Install(_launch, previous, PolicyRuntime.Validate(previous, _launch));
                    await ExtensionSession.ConfigureAsync(_browser!.Cdp, _launch, _proxy!.LocalPort, token, update: true);
                    if (_allowLogin) await ExtensionSession.ConfigureLoginAsync(_browser!.Cdp, _launch, token);
                    await extension.FinishPolicyUpdateAsync(token);
                }
                catch { CloseAsync("policy_rollback_failed"); throw; }
                // The acknowledgement stays false, so saves remain paused until a heartbeat
                // retries the desired snapshot.
                StatusChanged?.Invoke("新规则应用失败，已恢复上一规则，等待重试。");
                return;
            }
            // The next save uploads even if the export is unchanged, now under the new policy's
            // hosts.
            _stateFingerprint = null;
            await AcknowledgePolicyAsync(token);
            Events.Append("policy_applied", new { snapshot = latest.Id, releaseId = latest.ReleaseId });
            StatusChanged?.Invoke("平台规则已更新，当前登录状态已保留。");
        }
        finally
        {
            // Always runs, including on mandatory failure and rollback paths, so the session never
            // stays stuck in the updating state.
            _launch.PolicyUpdating = false;
            _stateGate.Release();
        }
    }
}
