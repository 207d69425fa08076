// Shows the session ConfigureAsync sent: workspace, store, proxy, local socks and regions, and a handoff under way.
chrome.storage.session.get(['session', 'handoff']).then(({ session, handoff }) => {
  if (!session) return;
  const rows = [['工作区', session.Workspace], ['店铺', `${session.StoreName} (${session.StoreId})`], ['账号', session.Name],
    ['代理节点', session.Proxy], ['本地代理', session.Socks], ['出口地区', session.EffectiveRegion],
    ['指纹地区', session.FingerprintRegion], ['控制方', handoff ? `人工接管：${handoff.reason}` : '智能体']];
  const list = document.getElementById('session');
  list.replaceChildren(...rows.flatMap(([label, value]) => {
    const term = document.createElement('dt'), detail = document.createElement('dd');
    term.textContent = label;
    detail.textContent = value ?? '';
    return [term, detail];
  }));
});
