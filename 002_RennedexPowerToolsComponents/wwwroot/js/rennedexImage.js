// rennedexImage.js: backgrounds that RennedexImage puts on elements it does not render.
//
// BodyBackground mode sets the styles (keyed by DOM style property name) on document.body and makes
// the background colour of the elements named by the overlay selectors (a navbar, say)
// transparent, so the image shows through. ElementBackground mode with AssignToClassName sets them
// on every element with that class, also on ones added later. Removal puts back each element's
// earlier inline values.
// Exports: applyBackgroundToBody(styles, overlaySelectors), applyBackgroundToClassName(cls, styles),
// removeBackgroundFromBody(props), removeBackgroundFromClassName(cls, props). Nothing calls .NET.

const BG = 'background-color';
const previous = new WeakMap(); // element -> { property: its inline value before ours }
const observers = new Map();    // class name -> MutationObserver
let overlays = [];              // [element, inline background-color, its priority] to put back

function setStyles(el, styles) {
    const prev = previous.get(el) || {};
    for (const [prop, value] of Object.entries(styles || {})) {
        if (!(prop in prev)) prev[prop] = el.style[prop];
        el.style[prop] = value;
    }
    previous.set(el, prev);
}

function restoreStyles(el, props) {
    const prev = previous.get(el) || {};
    for (const prop of props || []) {
        el.style[prop] = prev[prop] || '';
        delete prev[prop];
    }
}

export function applyBackgroundToBody(styles, overlaySelectors) {
    setStyles(document.body, styles);
    for (const selector of overlaySelectors || []) {
        for (const el of document.querySelectorAll(selector)) {
            overlays.push([el, el.style.getPropertyValue(BG), el.style.getPropertyPriority(BG)]);
            // important, to win over utility classes such as Bootstrap's bg-* (also !important).
            el.style.setProperty(BG, 'transparent', 'important');
        }
    }
}

// props is one array; flat() also takes the names as separate arguments, which is how a string[]
// passed to InvokeVoidAsync without an (object) cast arrives.
export function removeBackgroundFromBody(...props) {
    restoreStyles(document.body, props.flat());
    // Backwards, so an element matched by two selectors ends with its first saved value.
    for (const [el, value, priority] of overlays.reverse()) el.style.setProperty(BG, value, priority);
    overlays = [];
}

export function applyBackgroundToClassName(cls, styles) {
    for (const el of document.getElementsByClassName(cls)) setStyles(el, styles);
    const observer = new MutationObserver(records => {
        for (const node of records.flatMap(r => [...r.addedNodes])) {
            if (node.nodeType !== Node.ELEMENT_NODE) continue;
            if (node.classList.contains(cls)) setStyles(node, styles);
            for (const el of node.getElementsByClassName(cls)) setStyles(el, styles);
        }
    });
    observer.observe(document.body, { childList: true, subtree: true });
    observers.get(cls)?.disconnect();
    observers.set(cls, observer);
}

export function removeBackgroundFromClassName(cls, props) {
    observers.get(cls)?.disconnect();
    observers.delete(cls);
    for (const el of document.getElementsByClassName(cls)) restoreStyles(el, props);
}
