// rennedexIcon.js: PLACEHOLDER, to be written.
export function checkIconLibrary(iconClass, biCssPath, faCssPath) { }
