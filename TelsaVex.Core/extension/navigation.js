// Page side of the navigation policy: a navigation the page starts towards a refused URL is cancelled before it
// leaves. telsavexRefusal mirrors BrowserGuard.Refusal and is also the worker's rule (worker.js imports this file).
function telsavexRefusal(url, policy) {
  let target;
  try { target = new URL(url); } catch { return { reason: 'scheme_not_allowed', rule_id: '' }; }
  if (target.protocol !== 'https:' || target.username || target.password) return { reason: 'scheme_not_allowed', rule_id: '' };
  const fragment = policy.fragments.find(item => item && url.toLowerCase().includes(item.toLowerCase()));
  if (fragment) return { reason: 'blocked_url', rule_id: fragment };
  const host = target.hostname;
  if (policy.hosts.some(allowed => allowed.trim().toLowerCase() === host)) return null;
  const rules = policy.auth.filter(rule => rule.host.trim().toLowerCase() === host);
  if (rules.some(rule => !rule.path_prefixes.length || rule.path_prefixes.some(prefix => target.pathname.startsWith(prefix)))) return null;
  return { reason: 'host_not_allowed', rule_id: rules[0]?.id ?? '' };
}

if (typeof window !== 'undefined' && window === top) {
  let policy = null;
  chrome.storage.session.get('policy').then(stored => { policy = stored.policy ?? null; });
  chrome.storage.onChanged.addListener((changes, area) => {
    if (area === 'session' && changes.policy) policy = changes.policy.newValue ?? null;
  });
  window.navigation?.addEventListener('navigate', event => {
    if (!policy || !event.cancelable || event.hashChange || !telsavexRefusal(event.destination.url, policy)) return;
    event.preventDefault();
    chrome.runtime.sendMessage({ kind: 'blocked', url: event.destination.url }).catch(() => {});
  });
}
