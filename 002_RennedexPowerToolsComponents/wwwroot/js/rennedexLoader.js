// rennedexLoader.js: the canvas path of RennedexLoader (used when the browser has WebGL).
//
// checkWebGLSupport() → true when a WebGL context can be created (on a scratch canvas).
// init(canvasId, shapeEnumName, color, size), update(canvasId, shapeEnumName, color),
// resize(canvasId, size), dispose(canvasId). Shapes are the RennedexLoaderShape member names:
// Circles (the fallback), PulsingRing, BouncingDots, DnaHelix, BreathingCube.
// Each shape is one simple animation drawn with the 2D canvas API in the given colour. The
// canvas's backing size is twice its CSS size (set by C#); drawing works in that backing space.

const loaders = new Map(); // canvasId → { canvas, ctx, shape, color, frame }
const DEFAULT_COLOR = '#0d6efd';

export function checkWebGLSupport() {
    try {
        const canvas = document.createElement('canvas');
        return !!(canvas.getContext('webgl2') || canvas.getContext('webgl'));
    } catch {
        return false;
    }
}

export function init(canvasId, shapeEnumName, color, size) {
    dispose(canvasId);
    const canvas = document.getElementById(canvasId);
    if (!canvas) return;
    const state = { canvas, ctx: canvas.getContext('2d'), shape: shapeEnumName, color: color || DEFAULT_COLOR, frame: 0 };
    loaders.set(canvasId, state);
    if (size) resize(canvasId, size);
    const tick = (time) => {
        draw(state, time / 1000);
        state.frame = requestAnimationFrame(tick);
    };
    state.frame = requestAnimationFrame(tick);
}

export function update(canvasId, shapeEnumName, color) {
    const state = loaders.get(canvasId);
    if (!state) return;
    state.shape = shapeEnumName;
    state.color = color || DEFAULT_COLOR;
}

export function resize(canvasId, size) {
    const state = loaders.get(canvasId);
    if (!state || !(size > 0)) return;
    state.canvas.width = state.canvas.height = size * 2;
    state.canvas.style.width = state.canvas.style.height = size + 'px';
}

export function dispose(canvasId) {
    const state = loaders.get(canvasId);
    if (!state) return;
    cancelAnimationFrame(state.frame);
    loaders.delete(canvasId);
}

function dot(ctx, x, y, r) {
    ctx.beginPath();
    ctx.arc(x, y, Math.max(0, r), 0, Math.PI * 2);
    ctx.fill();
}

// t is the time in seconds; every shape is drawn in a unit box scaled to the canvas.
function draw({ canvas, ctx, shape, color }, t) {
    const s = canvas.width;
    const c = s / 2;
    ctx.clearRect(0, 0, s, canvas.height);
    ctx.fillStyle = ctx.strokeStyle = color;
    ctx.globalAlpha = 1;

    switch (shape) {
        case 'PulsingRing':
            // Two rings growing from the centre and fading, half a period apart.
            for (let i = 0; i < 2; i++) {
                const p = (t / 1.4 + i / 2) % 1;
                ctx.globalAlpha = 1 - p;
                ctx.lineWidth = s * 0.06;
                ctx.beginPath();
                ctx.arc(c, c, Math.max(0, p * (c - ctx.lineWidth)), 0, Math.PI * 2);
                ctx.stroke();
            }
            break;
        case 'BouncingDots':
            // Three dots hopping in turn.
            for (let i = 0; i < 3; i++) {
                const hop = Math.abs(Math.sin((t / 0.9) * Math.PI - i * 0.5));
                dot(ctx, s * (0.2 + i * 0.3), s * (0.62 - hop * 0.3), s * 0.1);
            }
            break;
        case 'DnaHelix':
            // Two strands of dots swinging in opposite phase; the nearer dot is larger.
            for (let i = 0; i < 8; i++) {
                const a = t * 3 + i * 0.7;
                const x = s * (0.1 + i * 0.114);
                ctx.globalAlpha = 1;
                dot(ctx, x, c + Math.sin(a) * s * 0.25, s * (0.04 + 0.02 * Math.cos(a)));
                ctx.globalAlpha = 0.6;
                dot(ctx, x, c - Math.sin(a) * s * 0.25, s * (0.04 - 0.02 * Math.cos(a)));
            }
            break;
        case 'BreathingCube': {
            // A square growing, shrinking and turning.
            const k = 0.5 - 0.5 * Math.cos(t * Math.PI / 0.8);
            const half = s * (0.18 + 0.14 * k);
            ctx.globalAlpha = 0.7 + 0.3 * k;
            ctx.save();
            ctx.translate(c, c);
            ctx.rotate(k * Math.PI / 2);
            ctx.fillRect(-half, -half, half * 2, half * 2);
            ctx.restore();
            break;
        }
        default:
            // Circles: eight dots round a ring, fading in turn.
            for (let i = 0; i < 8; i++) {
                const a = (i / 8) * Math.PI * 2 - Math.PI / 2;
                const age = ((t - i / 8) % 1 + 1) % 1;
                ctx.globalAlpha = 1 - age * 0.85;
                dot(ctx, c + Math.cos(a) * s * 0.36, c + Math.sin(a) * s * 0.36, s * 0.08 * (1 - age * 0.4));
            }
    }
}
