// Navigation policy in the browser. Session rules of declarativeNetRequest block every top-level request the policy
// refuses before it leaves (typed addresses, scripts, DevTools navigations alike); a blocked one is counted, queued as
// navigation_blocked and kept for takePolicyDiagnostics. Between beginPolicyUpdate and finishPolicyUpdate the old
// rules hold and the new ones wait.
const nav = { policy: null, pending: null, updating: false, epoch: 0, blocked: 0, lastPath: '', diagnostics: [] };

function policyOf(session) {
  const policy = session.BrowserPolicy ?? {};
  return {
    hosts: policy.allowed_navigation_hosts ?? [],
    auth: policy.auth_navigation_rules ?? [],
    fragments: session.BlockedUrlFragments ?? policy.blocked_url_fragments ?? []
  };
}

const escapeRegex = text => text.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');

function policyRules(policy) {
  const resourceTypes = ['main_frame'];
  const rules = [{ id: 1, priority: 1, action: { type: 'block' }, condition: { resourceTypes } }];
  const add = (priority, type, regexFilter) => rules.push({ id: rules.length + 1, priority, action: { type },
    condition: { regexFilter, resourceTypes, isUrlFilterCaseSensitive: type === 'allow' } });
  const origin = host => `^https://${escapeRegex(host.trim().toLowerCase())}(:[0-9]+)?`;
  policy.hosts.forEach(host => add(2, 'allow', origin(host) + '(/|$)'));
  policy.auth.forEach(rule => (rule.path_prefixes.length ? rule.path_prefixes.map(escapeRegex) : ['(/|$)'])
    .forEach(prefix => add(2, 'allow', origin(rule.host) + prefix)));
  policy.fragments.filter(fragment => fragment).forEach(fragment => add(3, 'block', escapeRegex(fragment)));
  return rules;
}

async function applyPolicy(policy) {
  const old = await chrome.declarativeNetRequest.getSessionRules();
  await chrome.declarativeNetRequest.updateSessionRules({ removeRuleIds: old.map(rule => rule.id), addRules: policyRules(policy) });
  nav.policy = policy;
  await chrome.storage.session.set({ policy });
}

async function updateSessionPolicy(session) {
  state.session = session;
  await chrome.storage.session.set({ session });
  if (nav.updating) nav.pending = policyOf(session);
  else await applyPolicy(policyOf(session));
}

function beginPolicyUpdate() { nav.updating = true; }

async function finishPolicyUpdate() {
  const pending = nav.pending;
  nav.updating = false;
  nav.pending = null;
  if (pending) await applyPolicy(pending);
}

function recordBlocked(url, tabId) {
  if (bootstrapTabs.has(tabId)) return;
  let target;
  try { target = new URL(url); } catch { return; }
  const refusal = (nav.policy && telsavexRefusal(url, nav.policy)) || { reason: 'blocked_url', rule_id: '' };
  nav.blocked++;
  nav.lastPath = target.pathname;
  queueEvent('navigation_blocked', { url: target.origin + target.pathname, host: target.hostname, ...refusal });
  nav.diagnostics.push({ host: target.hostname, ...refusal });
}

handlers.blocked = (message, sender) => recordBlocked(message.url, sender.tab?.id);
chrome.webNavigation.onErrorOccurred.addListener(details => {
  if (details.frameId === 0 && details.error === 'net::ERR_BLOCKED_BY_CLIENT') recordBlocked(details.url, details.tabId);
});
// The epoch names the last top-level commit, so the agent can tell that its navigation finished.
chrome.webNavigation.onCommitted.addListener(details => {
  if (details.frameId === 0 && !bootstrapTabs.has(details.tabId)) nav.epoch++;
});

function readNavigationEpoch() { return `${state.boot}.${nav.epoch}`; }
function readBlocked() { return { count: nav.blocked, path: nav.lastPath }; }
function takePolicyDiagnostics() { return nav.diagnostics.splice(0); }
