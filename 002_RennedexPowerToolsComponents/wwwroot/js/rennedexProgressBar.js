// rennedexProgressBar.js: PLACEHOLDER, to be written.
export function initialize(canvas, opts) { return { webgl: false, instanceId: null }; }
export function update(instanceId, opts) { }
export function dispose(instanceId) { }
