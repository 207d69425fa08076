// Sign-in guard: in a session configured without sign-in (a guest launch), password fields are disabled so no
// credentials are typed into the store.
chrome.runtime.sendMessage({ kind: 'login' }).then(login => {
  if (!login?.configured || login.allowed) return;
  const guard = () => document.querySelectorAll('input[type=password]:not([disabled])').forEach(input => {
    input.disabled = true;
    input.placeholder = '本会话未授权登录';
  });
  guard();
  new MutationObserver(guard).observe(document.documentElement, { childList: true, subtree: true });
}).catch(() => {});
