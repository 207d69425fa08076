// localStorage per origin, read and written inside the origin's bootstrap page (BrowserStatePolicy.BootstrapUrl:
// /robots.txt), opened in a background tab and closed afterwards.
const bootstrapTabs = new Set();
const bootstrapTimeout = 12000; // BrowserStatePolicy.BootstrapTimeout

function loaded(tabId) {
  return new Promise(resolve => {
    const done = ok => {
      clearTimeout(timer);
      chrome.webNavigation.onCompleted.removeListener(completed);
      chrome.webNavigation.onErrorOccurred.removeListener(failed);
      resolve(ok);
    };
    const completed = details => details.tabId === tabId && details.frameId === 0 && done(true);
    const failed = details => details.tabId === tabId && details.frameId === 0 && done(false);
    const timer = setTimeout(() => done(false), bootstrapTimeout);
    chrome.webNavigation.onCompleted.addListener(completed);
    chrome.webNavigation.onErrorOccurred.addListener(failed);
  });
}

// The page script's result, or undefined when no page of the origin loaded in time.
async function inOrigin(origin, func, args) {
  const tab = await chrome.tabs.create({ url: origin.replace(/\/+$/, '') + '/robots.txt', active: false });
  bootstrapTabs.add(tab.id);
  try {
    if (!await loaded(tab.id)) return undefined;
    return (await chrome.scripting.executeScript({ target: { tabId: tab.id }, func, args }))[0].result;
  } catch {
    return undefined;
  } finally {
    await chrome.tabs.remove(tab.id).catch(() => {});
    bootstrapTabs.delete(tab.id);
  }
}

async function exportLocalStorage(origins, excludedKeyPatterns) {
  const result = {};
  for (const origin of origins) {
    const items = await inOrigin(origin, patterns => {
      const excluded = patterns.map(pattern => new RegExp(pattern));
      const items = {};
      for (let i = 0; i < localStorage.length; i++) {
        const key = localStorage.key(i);
        if (!excluded.some(pattern => pattern.test(key))) items[key] = localStorage.getItem(key);
      }
      return items;
    }, [excludedKeyPatterns]);
    if (items) result[origin] = items;
  }
  return result;
}

// How many items were written, or -1 when the origin's page did not load.
async function restoreLocalStorage(origin, items) {
  const count = await inOrigin(origin, items => {
    for (const [key, value] of Object.entries(items)) localStorage.setItem(key, value);
    return Object.keys(items).length;
  }, [items]);
  return count ?? -1;
}
