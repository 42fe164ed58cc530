// rennedexLoader.js: PLACEHOLDER, to be written.
export function checkWebGLSupport() { return false; }
export function init() { }
export function update() { }
export function resize() { }
export function dispose() { }
