// rennedexJavascriptService.js: browser side of RennedexJavascriptService (IJavascriptService).
// The font scaling works on the element itself, or on the textarea inside a <rennedex-text-area>;
// getBrowserDimensions reports the window's inner size.

function target(el) {
    if (!el) return null;
    return el.tagName === 'RENNEDEX-TEXT-AREA' ? el.querySelector('textarea') : el;
}

function fontSize(el) {
    return Math.round(parseFloat(getComputedStyle(el).fontSize)) || 16;
}

// The text overflows its box (one pixel of rounding allowed).
function overflows(el) {
    return el.scrollHeight > el.clientHeight + 1 || el.scrollWidth > el.clientWidth + 1;
}

// Grows the font one pixel at a time while the text still fits, up to maxFont.
export function textAutoScaleUp(el, key, maxFont, fill) {
    const t = target(el);
    if (!t) return 0;
    let size = fontSize(t);
    while (size < maxFont) {
        t.style.fontSize = `${size + 1}px`;
        if (overflows(t)) {
            t.style.fontSize = `${size}px`;
            break;
        }
        size++;
    }
    return size;
}

// Shrinks the font one pixel at a time while the text overflows, down to minFont.
export function textAutoScaleDown(el, key, minFont, fill) {
    const t = target(el);
    if (!t) return 0;
    let size = fontSize(t);
    while (size > minFont && overflows(t)) {
        size--;
        t.style.fontSize = `${size}px`;
    }
    return size;
}

export function getBrowserDimensions() {
    return { width: window.innerWidth, height: window.innerHeight };
}
