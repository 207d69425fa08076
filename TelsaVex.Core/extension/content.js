// Page side of recording and handoff: the person's clicks and changes go to the worker (it keeps them only while a
// recording is on), and the top frame shows a banner while a person has taken the session over.
(() => {
  const selector = element => {
    if (element.id) return '#' + CSS.escape(element.id);
    const name = element.getAttribute('name');
    if (name) return `${element.localName}[name="${CSS.escape(name)}"]`;
    const parent = element.parentElement;
    if (!parent || element === document.body) return element.localName;
    const same = [...parent.children].filter(child => child.localName === element.localName);
    return `${selector(parent)} > ${element.localName}` + (same.length > 1 ? `:nth-of-type(${same.indexOf(element) + 1})` : '');
  };
  const send = (event, entry) => {
    if (!event.isTrusted || !(event.target instanceof Element)) return;
    chrome.runtime.sendMessage({ kind: 'record', entry: { ...entry, selector: selector(event.target), at: Date.now() } })
      .catch(() => {});
  };
  addEventListener('click', event => send(event, { type: 'click', text: (event.target.innerText || '').trim().slice(0, 80), value: null }), true);
  // Password values never leave the page.
  addEventListener('change', event => send(event, { type: 'change', value: event.target.type === 'password' ? null : event.target.value ?? null }), true);

  if (window !== top) return;
  const banner = document.createElement('div');
  banner.style.cssText = 'position:fixed;top:0;left:0;right:0;z-index:2147483647;padding:6px 12px;' +
    'background:#b45309;color:#fff;font:14px sans-serif;text-align:center;pointer-events:none';
  const show = handoff => {
    if (!handoff) { banner.remove(); return; }
    const until = new Date(handoff.expires_at).toLocaleTimeString();
    banner.textContent = `人工接管中（${handoff.mode === 'relay' ? '远程' : '本机'}）：${handoff.reason}，截止 ${until}`;
    document.documentElement.append(banner);
  };
  chrome.storage.session.get('handoff').then(stored => show(stored.handoff));
  chrome.storage.onChanged.addListener((changes, area) => {
    if (area === 'session' && changes.handoff) show(changes.handoff.newValue);
  });
})();
