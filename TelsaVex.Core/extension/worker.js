// The extension's service worker. The C# side (EzBrowser.Core.ChromiumExtension) calls the globals these parts
// declare by name; navigation.js comes first because its telsavexRefusal is the worker's navigation rule too.
importScripts('navigation.js', 'browser-worker.js', 'browser-navigation.js', 'browser-storage.js',
  'browser-recording.js', 'browser-controls.js');
