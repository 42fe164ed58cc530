// rennedexThemeLoader.js: injects and removes a theme loader's <style> and web-font <link> in document.head.
//
// Each IsaThemeLoader instance owns one style and one link, keyed by its instance id. Removing
// the style lets the page's previous CSS variables apply again.

function styleId(instanceId) {
    return `rennedex-theme-${instanceId}`;
}

function fontLinkId(instanceId) {
    return `rennedex-theme-font-${instanceId}`;
}

/** Creates or replaces the <style id="rennedex-theme-{instanceId}"> holding the theme CSS. */
export function injectThemeCss(instanceId, css) {
    let style = document.getElementById(styleId(instanceId));
    if (!style) {
        style = document.createElement('style');
        style.id = styleId(instanceId);
        document.head.appendChild(style);
    }
    style.textContent = css ?? '';
}

/** Removes the theme CSS injected for instanceId, if any. */
export function removeThemeCss(instanceId) {
    document.getElementById(styleId(instanceId))?.remove();
}

/** Creates or replaces the <link rel="stylesheet" id="rennedex-theme-font-{instanceId}">. */
export function injectFontLink(instanceId, url) {
    if (!url) {
        removeFontLink(instanceId);
        return;
    }
    let link = document.getElementById(fontLinkId(instanceId));
    if (!link) {
        link = document.createElement('link');
        link.id = fontLinkId(instanceId);
        link.rel = 'stylesheet';
        document.head.appendChild(link);
    }
    if (link.getAttribute('href') !== url) link.href = url;
}

/** Removes the font link injected for instanceId, if any. */
export function removeFontLink(instanceId) {
    document.getElementById(fontLinkId(instanceId))?.remove();
}
