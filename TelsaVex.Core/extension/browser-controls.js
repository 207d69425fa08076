// What the C# side drives directly: sign-in settings, the handoff shown at the browser, the home tab, reload.
function configureLogin(settings) { state.login = settings; }

async function setHandoff(handoff) { await chrome.storage.session.set({ handoff }); }

// The first tab shows the URL; the others (tabs Chromium restored) are closed and counted.
async function openHome(url) {
  const [home, ...others] = (await chrome.tabs.query({ windowType: 'normal' })).filter(tab => !bootstrapTabs.has(tab.id));
  if (home) await chrome.tabs.update(home.id, { url, active: true });
  else await chrome.tabs.create({ url });
  await Promise.all(others.map(tab => chrome.tabs.remove(tab.id)));
  return others.length;
}

// Reloads after the reply has gone back, so the caller is not left waiting on a worker that is gone.
function reloadForRestart() { setTimeout(() => chrome.runtime.reload(), 100); }

// For login.js and login-guard.js: whether sign-in is allowed here, and whether the page is a sign-in page of a
// signed-in person.
handlers.login = async (message, sender) => {
  const login = state.login, page = new URL(sender.url);
  const authPage = !!login && login.AuthRules.some(rule => rule.Host.trim().toLowerCase() === page.hostname &&
    (!rule.PathPrefixes.length || rule.PathPrefixes.some(prefix => page.pathname.startsWith(prefix))));
  const cookies = authPage ? await chrome.cookies.getAll({ url: sender.url }) : [];
  return { configured: !!state.session, allowed: !!login, launchUrl: login?.LaunchUrl, authPage,
    signedIn: cookies.some(cookie => cookie.value && login.SessionCookieNames.includes(cookie.name)) };
};
