// rennedexMapBarGraph.js: the bar graph overlay of RennedexMapDatapoints.
//
// The component counts the readings per period and sends the bars; this draws them on the canvas
// it renders, sized to the canvas box and the device pixel ratio. The bar under the mouse takes
// the hover colour, the last clicked bar the selected colour until the next bars arrive. A click
// calls OnBarClicked(index) on the component, which drills down or filters the timeline.
// Exports: init, setBars, updateOptions, dispose.

const LABEL = 14;  // room for the period labels, and for the counts over the bars
const instances = new Map();

// opts: { orientation: 'vertical' | 'horizontal', barColor, barHoverColor, barSelectedColor }
export function init(bgId, canvasId, dotNetRef, opts) {
    dispose(bgId);
    const inst = { canvasId, canvas: null, dotNetRef, opts: { ...opts }, bars: [], hover: -1, selected: -1, frame: 0, listeners: [] };
    instances.set(bgId, inst);
    // The component renders the canvas only once init has returned, so it may not exist yet.
    if (!bind(inst)) {
        inst.waiter = new MutationObserver(() => bind(inst) && inst.waiter.disconnect());
        inst.waiter.observe(document.body, { childList: true, subtree: true });
    }
}

// bars: [{ label, count, start, end }] with start and end in ms.
export function setBars(bgId, bars) {
    const inst = instances.get(bgId);
    if (!inst) return;
    inst.bars = bars || [];
    inst.hover = -1;
    inst.selected = -1;
    scheduleDraw(inst);
}

export function updateOptions(bgId, opts) {
    const inst = instances.get(bgId);
    if (!inst) return;
    Object.assign(inst.opts, opts);
    scheduleDraw(inst);
}

export function dispose(bgId) {
    const inst = instances.get(bgId);
    if (!inst) return;
    instances.delete(bgId);
    if (inst.waiter) inst.waiter.disconnect();
    if (inst.observer) inst.observer.disconnect();
    for (const [type, fn] of inst.listeners) inst.canvas.removeEventListener(type, fn);
    if (inst.frame) cancelAnimationFrame(inst.frame);
}

function bind(inst) {
    const canvas = document.getElementById(inst.canvasId);
    if (!canvas) return false;
    inst.canvas = canvas;
    canvas.style.display = 'block';
    const on = (type, fn) => {
        canvas.addEventListener(type, fn);
        inst.listeners.push([type, fn]);
    };
    on('mousemove', e => setHover(inst, barAt(inst, e)));
    on('mouseleave', () => setHover(inst, -1));
    on('click', e => {
        const index = barAt(inst, e);
        if (index < 0) return;
        inst.selected = index;
        scheduleDraw(inst);
        inst.dotNetRef.invokeMethodAsync('OnBarClicked', index).catch(() => { });
    });
    // The observer also reports the first size, which draws the bars.
    inst.observer = new ResizeObserver(() => scheduleDraw(inst));
    inst.observer.observe(canvas);
    return true;
}

function scheduleDraw(inst) {
    if (inst.frame || !inst.canvas) return;
    inst.frame = requestAnimationFrame(() => {
        inst.frame = 0;
        draw(inst);
    });
}

// Every bar owns an equal slot across the canvas, so a short bar is as easy to hit as a long one.
function barAt(inst, e) {
    const n = inst.bars.length;
    const r = inst.canvas.getBoundingClientRect();
    const f = inst.opts.orientation === 'horizontal' ? (e.clientY - r.top) / r.height : (e.clientX - r.left) / r.width;
    const i = Math.floor(f * n);
    return i >= 0 && i < n ? i : -1;
}

function setHover(inst, index) {
    if (index === inst.hover) return;
    inst.hover = index;
    inst.canvas.style.cursor = index >= 0 ? 'pointer' : '';
    scheduleDraw(inst);
}

function draw(inst) {
    const { canvas, opts, bars } = inst;
    const w = canvas.clientWidth;
    const h = canvas.clientHeight;
    const ratio = window.devicePixelRatio || 1;
    canvas.width = Math.max(1, Math.round(w * ratio));
    canvas.height = Math.max(1, Math.round(h * ratio));
    const ctx = canvas.getContext('2d');
    ctx.setTransform(ratio, 0, 0, ratio, 0, 0);
    if (!bars.length || !w || !h) return;

    const style = getComputedStyle(canvas);
    ctx.font = '10px ' + style.fontFamily;
    const textColor = style.getPropertyValue('--isa-color-text-muted').trim() || '#666';
    const max = Math.max(1, ...bars.map(b => b.count));
    const labelWidth = Math.max(...bars.map(b => ctx.measureText(b.label).width));
    const n = bars.length;
    const horizontal = opts.orientation === 'horizontal';
    const slot = (horizontal ? h : w) / n;
    // Labels that would overlap are thinned out to every step-th bar.
    const step = Math.max(1, Math.ceil((horizontal ? 11 : labelWidth + 6) / slot));
    const left = labelWidth + 6;
    const countWidth = ctx.measureText(String(max)).width + 6;

    bars.forEach((b, i) => {
        ctx.fillStyle = i === inst.selected ? opts.barSelectedColor : i === inst.hover ? opts.barHoverColor : opts.barColor;
        const from = i * slot + slot * 0.1;
        const thick = slot * 0.8;
        let countAt;
        if (horizontal) {
            const len = (w - left - countWidth) * b.count / max;
            ctx.fillRect(left, from, len, thick);
            countAt = [left + len + 3, from + thick / 2, 'left', 'middle'];
        } else {
            const len = (h - 2 * LABEL) * b.count / max;
            ctx.fillRect(from, h - LABEL - len, thick, len);
            countAt = [from + thick / 2, h - LABEL - len - 2, 'center', 'bottom'];
        }
        if (i % step) return;
        ctx.fillStyle = textColor;
        if (horizontal) text(ctx, b.label, left - 4, from + thick / 2, 'right', 'middle');
        else text(ctx, b.label, from + thick / 2, h - LABEL + 2, 'center', 'top');
        text(ctx, String(b.count), ...countAt);
    });
}

function text(ctx, s, x, y, align, baseline) {
    ctx.textAlign = align;
    ctx.textBaseline = baseline;
    ctx.fillText(s, x, y);
}
