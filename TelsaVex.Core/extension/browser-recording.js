// Recording of the person's clicks and changes, which content.js sends, while a recording is on. Events made while the
// agent acts (markActor) are not the person's and are left out.
const recording = { on: false, captureValues: false, frames: 'top', maxEvents: 500, entries: [], actor: 'human', next: 0 };

function setRecording(request) {
  Object.assign(recording, { on: true, captureValues: !!request.capture_values, frames: request.frames || 'top',
    maxEvents: request.max_events || 500, entries: [] });
}

function stopRecording() { recording.on = false; }
function readRecording() { return recording.entries.splice(0); }
function markActor(actor) { recording.actor = actor; }

handlers.record = (message, sender) => {
  if (!recording.on || recording.actor === 'agent' || recording.entries.length >= recording.maxEvents) return;
  if (recording.frames === 'top' && sender.frameId !== 0) return;
  recording.entries.push({ ...message.entry, id: `${state.boot}-${++recording.next}`, url: sender.url,
    value: recording.captureValues ? message.entry.value ?? null : null });
};
