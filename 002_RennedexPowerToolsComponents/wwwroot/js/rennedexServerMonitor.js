// rennedexServerMonitor.js: canvas charts for RennedexServerMonitor.
//
// The component keeps the histories and sends them already scaled to 0..1 (at most 60 points,
// newest on the right). Each chart is drawn on the `canvas[data-chart-id]` of the component's root
// that carries its id. Charts are looked up by id on every draw, so a canvas that Blazor renders
// later (GPU, a new network interface, the mobile detail sheet) is drawn on its first data.
// The component has no [JSInvokable] method: nothing here calls .NET.

const MAX_POINTS = 60;
const instances = new Map();

function instance(componentId) {
    let inst = instances.get(componentId);
    if (!inst) {
        inst = { charts: new Map(), observer: null, frame: 0 };
        instances.set(componentId, inst);
    }
    return inst;
}

function root(componentId) {
    return document.getElementById(componentId);
}

export function initResizeObserver(componentId, dotNetRef) {
    const inst = instance(componentId);
    const el = root(componentId);
    if (!el || typeof ResizeObserver !== 'function' || inst.observer) return;
    inst.observer = new ResizeObserver(() => scheduleRedraw(componentId));
    inst.observer.observe(el);
}

// defs: [{ id, normalized }]; normalized marks a network chart with a send and a receive series.
export function initCharts(componentId, defs) {
    const el = root(componentId);
    if (!el || !document.createElement('canvas').getContext) return false;
    const inst = instance(componentId);
    for (const def of defs || []) {
        const chart = inst.charts.get(def.id) || {};
        chart.normalized = !!def.normalized;
        inst.charts.set(def.id, chart);
    }
    scheduleRedraw(componentId);
    return true;
}

// payload: { updates: { chartId: { raw: [] } | { send: [], recv: [] } } }. An id not defined by
// initCharts is created here.
export function updateChartData(componentId, payload) {
    const inst = instance(componentId);
    const updates = (payload && payload.updates) || {};
    for (const [id, data] of Object.entries(updates)) {
        const chart = inst.charts.get(id) || {};
        if (data.raw) chart.raw = data.raw;
        if (data.send || data.recv) {
            chart.normalized = true;
            chart.send = data.send || [];
            chart.recv = data.recv || [];
        }
        inst.charts.set(id, chart);
        draw(componentId, id, chart);
    }
}

// The theme class changes in the render that follows this call, so the colours are read again
// on the next frame.
export function refreshTheme(componentId) {
    scheduleRedraw(componentId);
}

export function scrollLogToBottom(componentId, logId) {
    const el = root(componentId);
    if (!el) return;
    const log = el.querySelector(`[data-log-id="${CSS.escape(logId)}"]`);
    if (log) log.scrollTop = log.scrollHeight;
}

export function dispose(componentId) {
    const inst = instances.get(componentId);
    if (!inst) return;
    if (inst.observer) inst.observer.disconnect();
    if (inst.frame) cancelAnimationFrame(inst.frame);
    instances.delete(componentId);
}

function scheduleRedraw(componentId) {
    const inst = instances.get(componentId);
    if (!inst || inst.frame) return;
    inst.frame = requestAnimationFrame(() => {
        inst.frame = 0;
        for (const [id, chart] of inst.charts) draw(componentId, id, chart);
    });
}

function accentFor(id) {
    if (id.endsWith('-gpu')) return '--isa-mon-accent-gpu';
    if (id.endsWith('-mem')) return '--isa-mon-accent-mem';
    return '--isa-mon-accent-cpu';
}

function draw(componentId, id, chart) {
    const el = root(componentId);
    if (!el) return;
    const canvas = el.querySelector(`canvas[data-chart-id="${CSS.escape(id)}"]`);
    if (!canvas) return;

    // Size the bitmap to the element so lines stay sharp.
    const ratio = window.devicePixelRatio || 1;
    const width = Math.max(1, Math.round(canvas.clientWidth * ratio));
    const height = Math.max(1, Math.round(canvas.clientHeight * ratio));
    if (canvas.width !== width) canvas.width = width;
    if (canvas.height !== height) canvas.height = height;

    const ctx = canvas.getContext('2d');
    ctx.clearRect(0, 0, width, height);
    const style = getComputedStyle(el);
    const color = (name, fallback) => style.getPropertyValue(name).trim() || fallback;

    // Grid lines at 25, 50 and 75%, as the SVG fallback draws them.
    ctx.strokeStyle = color('--isa-mon-grid', 'rgba(128,128,128,0.15)');
    ctx.lineWidth = ratio * 0.5;
    for (const f of [0.25, 0.5, 0.75]) {
        ctx.beginPath();
        ctx.moveTo(0, Math.round(height * f) + 0.5);
        ctx.lineTo(width, Math.round(height * f) + 0.5);
        ctx.stroke();
    }

    if (chart.normalized) {
        series(ctx, chart.send || [], width, height, ratio, color('--isa-mon-accent-net-send', '#fab387'), false);
        series(ctx, chart.recv || [], width, height, ratio, color('--isa-mon-accent-net-recv', '#94e2d5'), false);
    } else {
        series(ctx, chart.raw || [], width, height, ratio, color(accentFor(id), '#a6e3a1'), true);
    }
}

// values are 0..1; the newest point is at the right edge, one step per sample of a full history.
function series(ctx, values, width, height, ratio, stroke, gradient) {
    if (!values.length) return;
    const step = width / (MAX_POINTS - 1);
    const pad = ratio;
    const x = i => width - (values.length - 1 - i) * step;
    const y = v => pad + (1 - Math.min(1, Math.max(0, v))) * (height - 2 * pad);

    ctx.beginPath();
    ctx.moveTo(x(0), height);
    values.forEach((v, i) => ctx.lineTo(x(i), y(v)));
    ctx.lineTo(width, height);
    ctx.closePath();
    if (gradient) {
        const fill = ctx.createLinearGradient(0, 0, 0, height);
        fill.addColorStop(0, withAlpha(ctx, stroke, 0.4));
        fill.addColorStop(1, withAlpha(ctx, stroke, 0.05));
        ctx.fillStyle = fill;
    } else {
        ctx.fillStyle = withAlpha(ctx, stroke, 0.2);
    }
    ctx.fill();

    ctx.beginPath();
    values.forEach((v, i) => (i ? ctx.lineTo(x(i), y(v)) : ctx.moveTo(x(i), y(v))));
    ctx.strokeStyle = stroke;
    ctx.lineWidth = 1.5 * ratio;
    ctx.stroke();
}

// Any CSS colour to rgba with the given alpha, through the canvas's own colour parser.
function withAlpha(ctx, cssColor, alpha) {
    ctx.fillStyle = '#000';
    ctx.fillStyle = cssColor;
    const parsed = ctx.fillStyle;
    if (parsed.startsWith('#')) {
        const n = parseInt(parsed.slice(1), 16);
        return `rgba(${(n >> 16) & 255},${(n >> 8) & 255},${n & 255},${alpha})`;
    }
    const m = parsed.match(/rgba?\(([^)]+)\)/);
    if (!m) return parsed;
    const [r, g, b] = m[1].split(',').map(s => s.trim());
    return `rgba(${r},${g},${b},${alpha})`;
}
