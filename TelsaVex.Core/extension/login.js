// Sign-in help: a sign-in page (an auth rule's host and path) reached by a person already signed in (a session cookie
// is set) returns to the store's home page instead of asking again.
chrome.runtime.sendMessage({ kind: 'login' }).then(login => {
  if (window === top && login?.authPage && login.signedIn && login.launchUrl) location.replace(login.launchUrl);
}).catch(() => {});
