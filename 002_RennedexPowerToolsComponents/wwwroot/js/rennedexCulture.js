// rennedexCulture.js: cross-tab culture sync for Rennedex PowerTools (BroadcastChannel + storage event).
//
// The .NET side writes localStorage "rennedex_current_culture" and then calls broadcast().
// Other tabs of the same origin call OnBrowserCultureChanged on their subscribers, which read
// localStorage themselves. A tab never notifies its own subscribers.

const STORAGE_KEY = 'rennedex_current_culture';
const CHANNEL_NAME = 'rennedex-culture';

const subscribers = new Set();
let channel = null;
let storageListening = false;

// A change usually arrives twice in another tab (storage event, then the channel message);
// the second notification for the same value within this window is skipped.
const DUPLICATE_WINDOW_MS = 1000;
let lastValue;
let lastTime = 0;

function readStored() {
    try {
        return localStorage.getItem(STORAGE_KEY);
    } catch {
        return null;
    }
}

function notify(value) {
    const now = Date.now();
    if (value === lastValue && now - lastTime < DUPLICATE_WINDOW_MS) return;
    lastValue = value;
    lastTime = now;

    for (const ref of subscribers) {
        // A disconnected circuit rejects the call; that must not surface as an unhandled error.
        ref.invokeMethodAsync('OnBrowserCultureChanged').catch(() => { });
    }
}

function onMessage(event) {
    const stored = readStored();
    // This tab's copy of localStorage may lag behind the message; the storage event that
    // follows will notify once the new value is readable here.
    if (event.data && 'culture' in event.data && event.data.culture !== stored) return;
    notify(stored);
}

function onStorage(event) {
    if (event.key !== STORAGE_KEY) return;
    notify(event.newValue);
}

function ensureChannel() {
    if (!channel && typeof BroadcastChannel === 'function') {
        channel = new BroadcastChannel(CHANNEL_NAME);
        // A channel object never receives its own messages, so this tab is not called back.
        channel.onmessage = onMessage;
    }
    return channel;
}

/** Registers a DotNetObjectReference to be told when another tab changes the culture. */
export function subscribe(dotNetRef) {
    if (!dotNetRef) return;
    subscribers.add(dotNetRef);
    ensureChannel();
    if (!storageListening) {
        window.addEventListener('storage', onStorage);
        storageListening = true;
    }
}

/** Tells the other tabs that the culture in localStorage has changed. */
export function broadcast() {
    const ch = ensureChannel();
    if (ch) ch.postMessage({ type: 'culture-changed', culture: readStored() });
    // Without BroadcastChannel the other tabs still get the storage event from the write.
}

/** Removes one subscriber, or every subscriber of this tab when called without an argument. */
export function unsubscribe(dotNetRef) {
    if (dotNetRef) subscribers.delete(dotNetRef);
    else subscribers.clear();

    if (subscribers.size === 0 && storageListening) {
        window.removeEventListener('storage', onStorage);
        storageListening = false;
    }
}
