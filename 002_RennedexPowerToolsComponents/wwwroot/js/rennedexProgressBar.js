// rennedexProgressBar.js: the canvas path of RennedexProgressBar for the ECGTrace and Segmented animations.
//
// initialize(canvasEl, opts) → {webgl, instanceId}; update(instanceId, opts); dispose(instanceId).
// opts = {animation ("ECGTrace"|"Segmented"), value, min, max, r, g, b, gradientR, gradientG,
// gradientB, segmentCount}. When the browser has no WebGL this returns {webgl:false} and draws
// nothing: the C# then re-renders the track with its CSS fallback class instead of the canvas.
// With WebGL present the animation is drawn with the plain 2D canvas API.

const instances = new Map(); // instanceId → { canvas, ctx, opts, frame }
let nextId = 0;

// One ECG beat over a period of 80 CSS px: [x, y] with y in -12..12 (up is negative).
const BEAT = [[0, 0], [28, 0], [32, -4], [36, 0], [40, 0], [43, -12], [47, 12], [50, 0], [56, 0], [61, -5], [66, 0], [80, 0]];

function hasWebGL() {
    try {
        const canvas = document.createElement('canvas');
        return !!(canvas.getContext('webgl2') || canvas.getContext('webgl'));
    } catch {
        return false;
    }
}

export function initialize(canvasEl, opts) {
    if (!canvasEl || !hasWebGL()) return { webgl: false, instanceId: '' };
    const instanceId = `rennedex-pb-${++nextId}`;
    const state = { canvas: canvasEl, ctx: canvasEl.getContext('2d'), opts: opts || {}, frame: 0 };
    instances.set(instanceId, state);
    const tick = (time) => {
        if (!state.canvas.isConnected) return dispose(instanceId);
        draw(state, time / 1000);
        state.frame = requestAnimationFrame(tick);
    };
    state.frame = requestAnimationFrame(tick);
    return { webgl: true, instanceId };
}

export function update(instanceId, opts) {
    const state = instances.get(instanceId);
    if (state && opts) state.opts = opts;
}

export function dispose(instanceId) {
    const state = instances.get(instanceId);
    if (!state) return;
    cancelAnimationFrame(state.frame);
    instances.delete(instanceId);
}

// Colour at fraction f (0..1) of the sweep from (r,g,b) to (gradientR,gradientG,gradientB).
function colorAt(o, f, alpha = 1) {
    const mix = (a, b) => Math.round((a ?? 0) + ((b ?? a ?? 0) - (a ?? 0)) * f);
    return `rgba(${mix(o.r, o.gradientR)},${mix(o.g, o.gradientG)},${mix(o.b, o.gradientB)},${alpha})`;
}

function draw(state, t) {
    const { canvas, ctx, opts: o } = state;
    const dpr = window.devicePixelRatio || 1;
    const w = Math.round(canvas.clientWidth * dpr);
    const h = Math.round(canvas.clientHeight * dpr);
    if (!w || !h) return;
    if (canvas.width !== w || canvas.height !== h) {
        canvas.width = w;
        canvas.height = h;
    }
    ctx.clearRect(0, 0, w, h);
    const span = (o.max ?? 100) - (o.min ?? 0);
    const p = span > 0 ? Math.min(1, Math.max(0, ((o.value ?? 0) - (o.min ?? 0)) / span)) : 0;
    if (o.animation === 'ECGTrace') drawEcg(ctx, o, p, w, h, dpr, t);
    else drawSegments(ctx, o, p, w, h, dpr, t);
}

// Segments: filled up to p (the last one partly), a glow running along the filled ones.
function drawSegments(ctx, o, p, w, h, dpr, t) {
    const n = Math.max(1, Math.round(o.segmentCount || 10));
    const gap = 3 * dpr;
    const segW = (w - gap * (n - 1)) / n;
    for (let i = 0; i < n; i++) {
        const x = i * (segW + gap);
        const fill = Math.min(1, Math.max(0, p * n - i));
        ctx.fillStyle = '#e9ecef';
        ctx.fillRect(x, 0, segW, h);
        if (fill > 0) {
            ctx.fillStyle = colorAt(o, n > 1 ? i / (n - 1) : 0, 0.75 + 0.25 * Math.sin(t * 4 - i * 0.8));
            ctx.fillRect(x, 0, segW * fill, h);
        }
    }
}

// ECG: a scrolling heartbeat trace, coloured up to p and grey beyond.
function drawEcg(ctx, o, p, w, h, dpr, t) {
    const period = 80 * dpr;
    const amp = (h * 0.4) / 12;
    const path = new Path2D();
    for (let start = -((t * 60 * dpr) % period); start < w; start += period) {
        BEAT.forEach(([bx, by], i) => {
            const x = start + bx * dpr;
            const y = h / 2 + by * amp;
            if (i === 0) path.moveTo(x, y);
            else path.lineTo(x, y);
        });
    }
    ctx.lineWidth = 2 * dpr;
    ctx.lineJoin = 'round';
    ctx.strokeStyle = '#ced4da';
    ctx.stroke(path);
    const split = p * w;
    if (split <= 0) return;
    const gradient = ctx.createLinearGradient(0, 0, split, 0);
    gradient.addColorStop(0, colorAt(o, 0));
    gradient.addColorStop(1, colorAt(o, 1));
    ctx.save();
    ctx.beginPath();
    ctx.rect(0, 0, split, h);
    ctx.clip();
    ctx.clearRect(0, 0, split, h);
    ctx.strokeStyle = gradient;
    ctx.stroke(path);
    ctx.restore();
}
