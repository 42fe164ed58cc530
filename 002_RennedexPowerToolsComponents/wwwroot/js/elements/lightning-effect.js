// <rennedex-lightning-effect strikes speed branch-density spark-count flash-intensity color glow-spread
//   jaggedness renderer>
// Canvas 2D lightning over the Blazor child content (the canvas ignores the pointer). Bolts fall from the
// top edge to a point near the bottom, with branches (branch-density 0-100), zigzag (jaggedness 0-1), a
// glow (glow-spread px), a flash of the whole area (flash-intensity 0-1) and spark-count sparks where they
// land. After `strikes` bolts it stops; strikes="0" strikes for ever. A new `strikes` value starts again.
// Events: rennedex:sparks-fired {x, y, sparkCount} at each landing (px from the element's top-left corner,
//   sparkCount an integer); rennedex:complete {} once the last bolt has faded (never for strikes="0");
//   rennedex:renderer-changed {renderer} when the requested renderer is not the one drawing ('canvas2d').
// Methods: setRenderer(mode) → active renderer, getActiveRenderer(), checkWebGLSupport() → bool.

const ACTIVE = 'canvas2d';
const GROW = 0.12, FADE = 0.5, GAP = 0.9, FLASH = 0.15, GRAVITY = 500; // seconds (at speed 1), px/s²

const clamp = (v, lo, hi) => Math.min(hi, Math.max(lo, v));

// Midpoint displacement: each pass splits every segment and pushes its middle sideways.
function zigzag(x0, y0, x1, y1, jag, depth) {
    let pts = [[x0, y0], [x1, y1]];
    let off = Math.hypot(x1 - x0, y1 - y0) * 0.3 * jag;
    for (let d = 0; d < depth; d++, off /= 2) {
        const next = [pts[0]];
        for (let i = 1; i < pts.length; i++) {
            const [ax, ay] = pts[i - 1], [bx, by] = pts[i];
            const len = Math.hypot(bx - ax, by - ay) || 1, s = (Math.random() * 2 - 1) * off;
            next.push([(ax + bx) / 2 - (by - ay) / len * s, (ay + by) / 2 + (bx - ax) / len * s], pts[i]);
        }
        pts = next;
    }
    return pts;
}

// Strokes the first `part` (0..1) of the path.
function strokePath(ctx, pts, part, width) {
    const n = Math.max(2, Math.ceil(pts.length * part));
    ctx.lineWidth = width;
    ctx.beginPath();
    ctx.moveTo(pts[0][0], pts[0][1]);
    for (let i = 1; i < n; i++) ctx.lineTo(pts[i][0], pts[i][1]);
    ctx.stroke();
}

export default class RennedexLightningEffect extends HTMLElement {
    static get observedAttributes() {
        return ['strikes', 'renderer'];
    }

    constructor() {
        super();
        this._raf = 0;
        this._onFrame = (now) => this._frame(now);
    }

    connectedCallback() {
        if (!this._canvas) {
            this._canvas = document.createElement('canvas');
            this._canvas.className = 'rennedex-lightning-canvas';
            this._canvas.setAttribute('aria-hidden', 'true');
            this._ctx = this._canvas.getContext('2d');
            this._start();
        }
        // Blazor may have moved the nodes; keep the canvas last, over the content.
        this.appendChild(this._canvas);
        this._run();
    }

    disconnectedCallback() {
        cancelAnimationFrame(this._raf);
        this._raf = 0;
    }

    attributeChangedCallback(name, oldValue, value) {
        if (!this._canvas || oldValue === value) return;
        if (name === 'renderer') this._reportRenderer(value);
        else {
            this._start();
            this._run();
        }
    }

    setRenderer(mode) {
        this._reportRenderer(mode);
        return ACTIVE;
    }

    getActiveRenderer() { return ACTIVE; }

    checkWebGLSupport() {
        try { return !!document.createElement('canvas').getContext('webgl'); } catch { return false; }
    }

    _reportRenderer(requested) {
        if (!requested || requested === 'auto' || requested === ACTIVE) return;
        this.dispatchEvent(new CustomEvent('rennedex:renderer-changed', { detail: { renderer: ACTIVE }, bubbles: false }));
    }

    _num(name, def) {
        const v = parseFloat(this.getAttribute(name));
        return Number.isFinite(v) ? v : def;
    }

    _start() {
        this._time = 0;
        this._next = 0.25;
        this._fired = 0;
        this._bolts = [];
        this._sparks = [];
        this._done = false;
    }

    _run() {
        if (this._done || this._raf || !this.isConnected) return;
        this._last = 0;
        this._raf = requestAnimationFrame(this._onFrame);
    }

    _frame(now) {
        this._raf = 0;
        if (!this.isConnected) return;
        const speed = this._num('speed', 1) > 0 ? this._num('speed', 1) : 1;
        const dt = (this._last ? Math.min(0.1, (now - this._last) / 1000) : 0) * speed;
        this._last = now;
        this._time += dt;
        const total = Math.max(0, Math.round(this._num('strikes', 0)));
        const w = this.clientWidth, h = this.clientHeight;
        if ((total === 0 || this._fired < total) && this._time >= this._next && w && h) {
            this._bolts.push(this._makeBolt(w, h));
            this._fired++;
            this._next = this._time + GAP * (0.6 + Math.random() * 0.8);
        }
        this._draw(w, h);
        if (total > 0 && this._fired >= total && !this._bolts.length && !this._sparks.length) {
            this._done = true;
            this.dispatchEvent(new CustomEvent('rennedex:complete', { detail: {}, bubbles: false }));
            return;
        }
        this._raf = requestAnimationFrame(this._onFrame);
    }

    _makeBolt(w, h) {
        const jag = clamp(this._num('jaggedness', 0.5), 0, 1);
        const density = clamp(this._num('branch-density', 50), 0, 100) / 100;
        const y1 = h * (0.85 + Math.random() * 0.1);
        const main = zigzag(w * (0.2 + Math.random() * 0.6), 0, w * (0.15 + Math.random() * 0.7), y1, jag, 7);
        const branches = [];
        for (let i = 8; i < main.length - 16; i += 4) {
            if (Math.random() >= density * 0.3) continue;
            const [x, y] = main[i], len = (y1 - y) * (0.3 + Math.random() * 0.4);
            const angle = Math.PI / 2 + (Math.random() < 0.5 ? -1 : 1) * (0.4 + Math.random() * 0.6);
            branches.push({ from: i / main.length, pts: zigzag(x, y, x + Math.cos(angle) * len, y + Math.sin(angle) * len, jag, 4) });
        }
        return { main, branches, born: this._time, landed: false };
    }

    _land(bolt) {
        bolt.landed = true;
        const [x, y] = bolt.main[bolt.main.length - 1];
        const count = Math.max(0, Math.round(this._num('spark-count', 30)));
        for (let i = 0; i < count; i++) {
            const angle = -Math.PI * Math.random(), v = 80 + Math.random() * 220;
            this._sparks.push({ x, y, vx: Math.cos(angle) * v, vy: Math.sin(angle) * v, born: this._time, life: 0.4 + Math.random() * 0.5 });
        }
        this.dispatchEvent(new CustomEvent('rennedex:sparks-fired', {
            detail: { x: Math.round(x), y: Math.round(y), sparkCount: count }, bubbles: false,
        }));
    }

    _draw(w, h) {
        const canvas = this._canvas, ctx = this._ctx, dpr = window.devicePixelRatio || 1, t = this._time;
        if (canvas.width !== Math.round(w * dpr) || canvas.height !== Math.round(h * dpr)) {
            canvas.width = Math.round(w * dpr);
            canvas.height = Math.round(h * dpr);
        }
        ctx.setTransform(dpr, 0, 0, dpr, 0, 0);
        ctx.clearRect(0, 0, w, h);
        const color = this.getAttribute('color') || 'rgba(180, 200, 255, 1)';
        const glow = Math.max(0, this._num('glow-spread', 15));
        const flash = clamp(this._num('flash-intensity', 0.6), 0, 1);
        ctx.lineCap = ctx.lineJoin = 'round';
        ctx.shadowColor = ctx.fillStyle = color;

        this._bolts = this._bolts.filter((b) => t - b.born < GROW + FADE);
        for (const bolt of this._bolts) {
            const age = t - bolt.born, grow = Math.min(1, age / GROW);
            if (grow >= 1 && !bolt.landed) this._land(bolt);
            if (bolt.landed && age - GROW < FLASH && flash > 0) {
                ctx.shadowBlur = 0;
                ctx.fillStyle = color;
                ctx.globalAlpha = flash * (1 - (age - GROW) / FLASH);
                ctx.fillRect(0, 0, w, h);
            }
            ctx.globalAlpha = age <= GROW ? 1 : 1 - (age - GROW) / FADE;
            // a glowing coloured stroke, then a thin white-hot core
            for (const [style, blur, main, branch] of [[color, glow, 3, 1.5], ['#ffffff', 0, 1.2, 0.6]]) {
                ctx.strokeStyle = style;
                ctx.shadowBlur = blur;
                strokePath(ctx, bolt.main, grow, main);
                for (const b of bolt.branches) {
                    if (grow > b.from) strokePath(ctx, b.pts, (grow - b.from) / (1 - b.from), branch);
                }
            }
        }

        this._sparks = this._sparks.filter((s) => t - s.born < s.life);
        ctx.fillStyle = color;
        ctx.shadowBlur = glow / 3;
        for (const s of this._sparks) {
            const age = t - s.born;
            ctx.globalAlpha = 1 - age / s.life;
            ctx.fillRect(s.x + s.vx * age - 1, s.y + s.vy * age + GRAVITY * age * age / 2 - 1, 2, 2);
        }
        ctx.globalAlpha = 1;
        ctx.shadowBlur = 0;
    }
}
