// Shared state of the worker parts, the event queue the C# side drains, and the message hub for content scripts.
globalThis.telsavexRuntimeVersion = '1.0.0'; // equals WorkspaceApi.Version (Directory.Build.props)
const state = { session: null, login: null, events: [], boot: Date.now().toString(36) };
const handlers = {};
// Content scripts read the policy, handoff and session from session storage.
chrome.storage.session.setAccessLevel({ accessLevel: 'TRUSTED_AND_UNTRUSTED_CONTEXTS' });

chrome.runtime.onMessage.addListener((message, sender, reply) => {
  const handler = handlers[message?.kind];
  if (!handler) return false;
  Promise.resolve(handler(message, sender)).then(reply, () => reply(null));
  return true;
});

function queueEvent(type, data) {
  state.events.push({ type, data });
  // Bounded, so an undrained queue cannot grow without end.
  if (state.events.length > 500) state.events.shift();
}

function takeExtensionEvents() { return state.events.splice(0); }

async function configureSession(session) {
  state.session = session;
  await chrome.storage.session.set({ session });
  await applyPolicy(policyOf(session));
}
