/*
 * In-memory session rules with no browser or network: human and agent ownership with handoffs,
 * expiry and leases; the bounded event log and its waiters; the recording buffer's duplicate,
 * value and size rules; policy snapshot validation; navigation refusal reasons; and the block
 * reporter, which groups counts by policy version.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EzBrowser.Core;
using TelsaVex.Client.Models;
using TelsaVex.Core;

namespace TelsaVex.Tests;

public class SessionRulesTests
{
    [Fact]
    public async Task Ownership_hands_over_resumes_and_expires_back_to_the_agent()
    {
        // A relay handoff makes the owner human, so an agent check, a second Begin, and relay or
        // resume checks with another id all throw. Resume with the right id returns the same
        // handoff and restores the agent. A local handoff with a 1 s limit then expires on its
        // own, raising Expired and the fourth change and leaving the agent with no handoff.
        var ownership = new SessionOwnership();
        var changes = new List<string>();
        var expired = false;
        var fourth = new TaskCompletionSource();
        // Changed can fire from the expiry path off the test thread, hence the lock. The fourth
        // change completes the wait.
        ownership.Changed += (owner, _) => { lock (changes) { changes.Add(owner); if (changes.Count == 4) fourth.TrySetResult(); } };
        ownership.Expired += () => expired = true;
        var handoff = ownership.Begin("captcha", "relay", 60);
        Assert.Equal("session_human_owned", Assert.Throws<HandoffConflictException>(ownership.EnsureAgent).Code);
        Assert.Throws<HandoffConflictException>(() => ownership.Begin("again", "local", 60));
        Assert.Throws<HandoffConflictException>(() => ownership.EnsureRelay("hnd_other"));
        ownership.EnsureRelay(handoff.Id);
        Assert.Throws<HandoffConflictException>(() => ownership.Resume("hnd_other"));
        Assert.Equal(handoff, ownership.Resume(handoff.Id));
        ownership.EnsureAgent();
        var local = ownership.Begin("login", "local", 1);
        // A local handoff fails the relay check even with its own id.
        Assert.Throws<HandoffConflictException>(() => ownership.EnsureRelay(local.Id));
        await fourth.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(expired);
        Assert.Equal(("agent", (HandoffState?)null), ownership.Snapshot());
        Assert.Equal(["human", "agent", "human", "agent"], changes);
        // While an agent lease is held, a new handoff is refused with agent_lease_active. A mode
        // other than relay or local, such as remote, is an argument error.
        using (ownership.AcquireAgentLease())
            Assert.Equal("agent_lease_active", Assert.Throws<HandoffConflictException>(() => ownership.Begin("x", "local", 60)).Code);
        Assert.Throws<ArgumentException>(() => ownership.Begin("x", "remote", 60));
    }

    [Fact]
    public async Task Events_are_ordered_bounded_and_wake_a_waiter()
    {
        var events = new SessionEvents();
        // Since(seq) returns only events after seq, so the first event's own Seq gives nothing. A
        // waiter started there stays pending until the next Append and then receives exactly that
        // event, whose Seq is one higher.
        var first = events.Append("page_loaded", null);
        Assert.Equal(["page_loaded"], events.Since(0).Select(e => e.Type));
        Assert.Empty(events.Since(first.Seq));
        var waiting = events.WaitSinceAsync(first.Seq, CancellationToken.None);
        Assert.False(waiting.IsCompleted);
        events.Append("owner_changed", new { owner = "human" });
        Assert.Equal(first.Seq + 1, Assert.Single(await waiting.WaitAsync(TimeSpan.FromSeconds(5))).Seq);
        // Appending Capacity + 10 entries drops the oldest, so exactly Capacity remain and their
        // sequence numbers are still consecutive.
        for (var i = 0; i < SessionEvents.Capacity + 10; i++) events.Append("recording", i);
        var kept = events.Since(0);
        Assert.Equal(SessionEvents.Capacity, kept.Count);
        Assert.True(kept.Zip(kept.Skip(1)).All(pair => pair.Second.Seq == pair.First.Seq + 1));
    }

    [Fact]
    public void Recording_takes_new_entries_within_the_limit_and_leaves_values_out()
    {
        var recording = new RecordingBuffer();
        static JsonElement Entry(string json) => JsonDocument.Parse(json).RootElement;
        // Before Start nothing is taken. With values off and maxEvents 2, the first click is
        // accepted and the same id again is rejected. An input carrying a value is refused, an
        // id-3 input without one is accepted, and id 4 is refused once two entries are held. After
        // a new Start with values on, the valued id-2 input is accepted.
        Assert.False(recording.Add(Entry("""{"id":1}""")));
        recording.Start(captureValues: false, maxEvents: 2);
        Assert.True(recording.Add(Entry("""{"id":1,"type":"click"}""")));
        Assert.False(recording.Add(Entry("""{"id":1,"type":"click"}""")));
        Assert.False(recording.Add(Entry("""{"id":2,"type":"input","value":"secret"}""")));
        Assert.True(recording.Add(Entry("""{"id":3,"type":"input"}""")));
        Assert.False(recording.Add(Entry("""{"id":4}""")));
        recording.Start(captureValues: true, maxEvents: 5);
        Assert.True(recording.Add(Entry("""{"id":2,"type":"input","value":"typed"}""")));
    }

    /// <summary>
    /// Only seller.shop-a.test is an allowed host and /account/billing is a blocked fragment. Rule
    /// r1 admits auth.shop-a.test under /login.
    /// </summary>
    static LaunchResponse Launch() => new()
    {
        SessionId = "ses_1",
        BrowserPolicy = new()
        {
            AllowedNavigationHosts = ["seller.shop-a.test"], BlockedUrlFragments = ["/account/billing"],
            AuthNavigationRules = [new() { Id = "r1", Host = "auth.shop-a.test", PathPrefixes = ["/login"] }]
        }
    };

    /// <summary>
    /// Sha256 defaults to the lowercase hex hash of the UTF-8 document. Passing sha overrides it to
    /// produce a mismatch.
    /// </summary>
    static PolicySnapshot Snapshot(string document, string? sha = null) => new()
    {
        Id = "pol_2", Document = document,
        Sha256 = sha ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document))).ToLowerInvariant()
    };

    [Fact]
    public void PolicyRuntime_installs_only_a_snapshot_signed_for_this_launch()
    {
        var launch = Launch();
        var document = """{"session_id":"ses_1","browser_policy":{"version":"v2","allowed_navigation_hosts":["new.test"]}}""";
        var snapshot = Snapshot(document);
        // Validate must accept a matching hash and session id. Install then replaces the launch's
        // snapshot and browser policy with the document's, and the allowed hosts become
        // ["new.test"].
        PolicyRuntime.Install(launch, snapshot, PolicyRuntime.Validate(snapshot, launch));
        Assert.Same(snapshot, launch.PolicySnapshot);
        Assert.Equal(["new.test"], launch.BrowserPolicy.AllowedNavigationHosts);
        // A wrong hash, a document for another session, and text that isn't JSON each throw.
        Assert.Throws<InvalidOperationException>(() => PolicyRuntime.Validate(Snapshot(document, new string('0', 64)), launch));
        Assert.Throws<InvalidOperationException>(() => PolicyRuntime.Validate(Snapshot(document.Replace("ses_1", "ses_9")), launch));
        Assert.Throws<InvalidOperationException>(() => PolicyRuntime.Validate(Snapshot("not json"), launch));
    }

    /// <summary>
    /// Hosts match case-insensitively and https is required. User info in the URL is refused as
    /// scheme_not_allowed. The auth host is allowed only under its rule's path prefix, and a
    /// blocked fragment refuses an allowed host. All three entry points must agree on each URL.
    /// </summary>
    [Theory]
    [InlineData("https://seller.shop-a.test/orders", "")]
    [InlineData("https://SELLER.shop-a.test/", "")]
    [InlineData("https://auth.shop-a.test/login?next=1", "")]
    [InlineData("https://auth.shop-a.test/settings", "host_not_allowed")]
    [InlineData("https://seller.shop-a.test/account/billing", "blocked_url")]
    [InlineData("http://seller.shop-a.test/", "scheme_not_allowed")]
    [InlineData("https://user:pw@seller.shop-a.test/", "scheme_not_allowed")]
    [InlineData("https://evil.test/", "host_not_allowed")]
    public void Guard_allows_https_policy_hosts_and_auth_paths_only(string url, string refusal)
    {
        Assert.Equal(refusal, BrowserGuard.Refusal(url, Launch()));
        Assert.Equal(refusal, AgentLaunch.Options(Launch()).CheckNavigation(url));
        Assert.Equal(refusal == "", BrowserGuard.Allowed(url, Launch()));
    }

    [Fact]
    public async Task Reporter_counts_blocks_per_policy_and_flushes_on_dispose()
    {
        var sent = new List<NavigationBlockReport>();
        // The callback collects reports under a lock because flushing is not guaranteed to run on
        // the test thread.
        var reporter = new NavigationBlockReporter("v1", (report, _) => { lock (sent) sent.Add(report); return Task.CompletedTask; });
        reporter.Record("blocked_url");
        reporter.Record("blocked_url");
        // Switching policy starts a new group: the two earlier blocks stay under v1 as one entry
        // with count 2, and later records go under v2 with snapshot id pol_2.
        reporter.UpdatePolicy("v2", "pol_2");
        reporter.RecordDiagnostic("evil.test", "host_not_allowed", "r1");
        // A null reason is reported as unknown, with an empty host and rule id.
        reporter.Record(null);
        // Nothing is checked before this point; disposing flushes both groups through the
        // callback.
        await reporter.DisposeAsync();
        var first = sent.Single(r => r.PolicyVersion == "v1");
        Assert.Equal(2, Assert.Single(first.Blocks).Count);
        var second = sent.Single(r => r.PolicyVersion == "v2");
        Assert.Equal("pol_2", second.SnapshotId);
        Assert.Equal(["host_not_allowed|evil.test|r1", "unknown||"],
            second.Blocks.Select(b => $"{b.Reason}|{b.Host}|{b.RuleId}").Order());
    }
}
