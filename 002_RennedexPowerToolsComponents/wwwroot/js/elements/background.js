// <rennedex-background background-style animated speed scale intensity seed background-color renderer
//   target image-src image-behavior parallax-speed follow-selector>
// An animated canvas 2D backdrop (circles, bubbles, waves, aurora, noise, snow) drawn behind the Blazor
// child content, which is left untouched. With `target` (a CSS selector) the canvas paints that element
// instead. background-color and the image (cover, contain, repeat, followscroll) are CSS backgrounds of
// the canvas, so they show wherever the pattern is transparent. animated="false" draws one still frame.
// Properties (setProps): colors (string[] or null); config (JSON string of the whole configuration:
//   {style, animated, speed, scale, intensity, seed, backgroundColor, colors, renderer, target, imageSrc,
//   imageBehavior, parallaxSpeed, followSelector}). A re-sent unchanged value is ignored, so Blazor's
//   re-renders do not undo setConfig.
// Methods: setRenderer(mode) → active renderer ('canvas2d'), getActiveRenderer(), getConfig() → JSON,
//   setConfig(json) (merged into the configuration), generateRandom() → JSON, checkWebGLSupport() → bool.
// Events: rennedex:renderer-changed {renderer} when the requested renderer is not the one drawing.
//   rennedex:config-changed {config} would report changes the element makes by itself; it makes none
//   (callers of setConfig/generateRandom report their own), so it is not raised.

const DEFAULTS = {
    style: 'circles', animated: true, speed: 1, scale: 1, intensity: 0, seed: 0, backgroundColor: '',
    colors: null, renderer: 'auto', target: '', imageSrc: '', imageBehavior: 'cover', parallaxSpeed: 0,
    followSelector: '',
};
const ATTRS = {
    'background-style': 'style', animated: 'animated', speed: 'speed', scale: 'scale', intensity: 'intensity',
    seed: 'seed', 'background-color': 'backgroundColor', renderer: 'renderer', target: 'target',
    'image-src': 'imageSrc', 'image-behavior': 'imageBehavior', 'parallax-speed': 'parallaxSpeed',
    'follow-selector': 'followSelector',
};
const DEFAULT_COLORS = ['#6366f1', '#ec4899', '#22d3ee'];
const ACTIVE = 'canvas2d';

export function mulberry32(seed) {
    let a = seed >>> 0;
    return () => {
        a = (a + 0x6D2B79F5) >>> 0;
        let t = Math.imul(a ^ (a >>> 15), a | 1);
        t ^= t + Math.imul(t ^ (t >>> 7), t | 61);
        return ((t ^ (t >>> 14)) >>> 0) / 4294967296;
    };
}

function find(selector) {
    try { return selector ? document.querySelector(selector) : null; } catch { return null; }
}

function webglSupported() {
    try { return !!document.createElement('canvas').getContext('webgl'); } catch { return false; }
}

// Fills the area with the palette's first-to-last gradient (or a dark sky) unless a CSS background shows.
function base(ctx, w, h, o, dark) {
    if (!o.base) return;
    const g = ctx.createLinearGradient(0, 0, 0, h);
    g.addColorStop(0, dark ? '#0b1026' : o.colors[0]);
    g.addColorStop(1, dark ? '#1b2340' : o.colors[o.colors.length - 1]);
    ctx.fillStyle = g;
    ctx.fillRect(0, 0, w, h);
}

// A circle path, to fill or stroke.
function dot(ctx, x, y, r) {
    ctx.beginPath();
    ctx.arc(x, y, r, 0, Math.PI * 2);
    return ctx;
}

let grain = null; // offscreen canvas shared by every noise background

// Each style draws frame `t` (seconds × speed) from o: colors, color(i), scale, r (seeded numbers 0..1),
// seed, intensity, base. Positions are functions of t, so there is no particle state to keep.
const STYLES = {
    circles(ctx, w, h, t, o) {
        base(ctx, w, h, o);
        ctx.globalAlpha = 0.55;
        for (let i = 0, k = 0; i < 7; i++, k += 4) {
            const x = w * (0.5 + 0.45 * Math.sin(t * (0.15 + o.r[k] * 0.3) + o.r[k + 1] * 6.3));
            const y = h * (0.5 + 0.45 * Math.cos(t * (0.12 + o.r[k + 2] * 0.3) + o.r[k + 3] * 6.3));
            ctx.fillStyle = o.color(i);
            dot(ctx, x, y, Math.min(w, h) * (0.15 + 0.25 * o.r[k]) * o.scale).fill();
        }
    },
    bubbles(ctx, w, h, t, o) {
        base(ctx, w, h, o);
        ctx.lineWidth = 1.5;
        for (let i = 0, k = 0; i < 30; i++, k += 4) {
            const rad = (4 + 14 * o.r[k]) * o.scale, span = h + 2 * rad;
            const y = h + rad - ((t * (20 + 40 * o.r[k + 1]) + o.r[k + 2] * span) % span);
            const x = w * o.r[k + 3] + Math.sin(t * 1.5 + i) * 10 * o.scale;
            ctx.fillStyle = ctx.strokeStyle = o.color(i);
            dot(ctx, x, y, rad);
            ctx.globalAlpha = 0.3;
            ctx.fill();
            ctx.globalAlpha = 0.8;
            ctx.stroke();
        }
    },
    waves(ctx, w, h, t, o) {
        base(ctx, w, h, o);
        const n = Math.max(3, o.colors.length), len = 240 * o.scale, amp = 16 * o.scale;
        ctx.globalAlpha = 0.6;
        for (let i = 0; i < n; i++) {
            const y0 = h * (0.35 + 0.5 * i / n);
            ctx.fillStyle = o.color(i);
            ctx.beginPath();
            ctx.moveTo(0, h);
            for (let x = 0; x <= w + 10; x += 10) {
                ctx.lineTo(x, y0 + amp * Math.sin(x / len * Math.PI * 2 + t * (0.8 + 0.3 * i) + i * 2));
            }
            ctx.lineTo(w, h);
            ctx.fill();
        }
    },
    aurora(ctx, w, h, t, o) {
        base(ctx, w, h, o, true);
        const len = 300 * o.scale, amp = 30 * o.scale;
        ctx.globalCompositeOperation = 'lighter';
        ctx.filter = `blur(${Math.round(18 * o.scale)}px)`;
        ctx.globalAlpha = 0.45;
        ctx.lineWidth = 45 * o.scale;
        o.colors.forEach((c, i) => {
            const y0 = h * (0.3 + 0.4 * i / o.colors.length);
            ctx.strokeStyle = c;
            ctx.beginPath();
            for (let x = -20; x <= w + 20; x += 12) {
                ctx.lineTo(x, y0 + amp * Math.sin(x / len * 6.3 + t * 0.6 + i * 2)
                    + amp * 0.5 * Math.sin(x / len * 12.6 - t * 0.4));
            }
            ctx.stroke();
        });
    },
    noise(ctx, w, h, t, o) {
        // A slowly turning palette gradient under a seeded grain of `intensity` (0 means 0.25).
        if (o.base) {
            const a = t * 0.3, dx = Math.cos(a) * w / 2, dy = Math.sin(a) * h / 2;
            const g = ctx.createLinearGradient(w / 2 - dx, h / 2 - dy, w / 2 + dx, h / 2 + dy);
            o.colors.forEach((c, i) => g.addColorStop(o.colors.length > 1 ? i / (o.colors.length - 1) : 0, c));
            ctx.fillStyle = g;
            ctx.fillRect(0, 0, w, h);
        }
        const cell = Math.max(1, 3 * o.scale), cols = Math.ceil(w / cell), rows = Math.ceil(h / cell);
        grain ||= document.createElement('canvas');
        grain.width = cols;
        grain.height = rows;
        const gctx = grain.getContext('2d'), img = gctx.createImageData(cols, rows), d = img.data;
        const rnd = mulberry32(o.seed * 7919 + Math.floor(t * 15));
        const alpha = 255 * (o.intensity > 0 ? Math.min(1, o.intensity) : 0.25);
        for (let i = 0; i < d.length; i += 4) {
            d[i] = d[i + 1] = d[i + 2] = rnd() * 255;
            d[i + 3] = alpha * rnd();
        }
        gctx.putImageData(img, 0, 0);
        ctx.imageSmoothingEnabled = false;
        ctx.drawImage(grain, 0, 0, cols * cell, rows * cell);
    },
    snow(ctx, w, h, t, o) {
        base(ctx, w, h, o);
        for (let i = 0, k = 0; i < 80; i++, k += 4) {
            const rad = (1 + 3 * o.r[k]) * o.scale, span = h + 2 * rad;
            const y = ((t * (15 + 35 * o.r[k + 1]) + o.r[k + 2] * span) % span) - rad;
            const x = w * o.r[k + 3] + Math.sin(t * 0.8 + i) * 15 * o.scale;
            ctx.fillStyle = i % 2 ? '#ffffff' : o.color(i >> 1);
            ctx.globalAlpha = 0.6 + 0.4 * o.r[k];
            dot(ctx, x, y, rad).fill();
        }
    },
};

// Draws frame t of a style; the image editor's background preset layers paint with it too.
export function drawBackgroundStyle(ctx, w, h, t, style, o) {
    ctx.save();
    (STYLES[style] || STYLES.circles)(ctx, w, h, t, o);
    ctx.restore();
}

export default class RennedexBackground extends HTMLElement {
    static get observedAttributes() {
        return Object.keys(ATTRS);
    }

    constructor() {
        super();
        this._cfg = { ...DEFAULTS };
        this._t = 0;
        this._raf = 0;
        this._onFrame = (now) => this._frame(now);
        this._onScroll = () => this._parallax();
        this._apply({});
    }

    get colors() { return this._cfg.colors; }
    set colors(value) {
        const key = JSON.stringify(value ?? null);
        if (key === this._colorsProp) return;
        this._colorsProp = key;
        this._apply({ colors: value });
    }

    get config() { return this.getConfig(); }
    set config(json) {
        if (json === this._configProp) return;
        this._configProp = json;
        if (json) this._apply(typeof json === 'string' ? JSON.parse(json) : json);
    }

    connectedCallback() {
        if (!this._canvas) {
            this._canvas = document.createElement('canvas');
            this._canvas.className = 'rennedex-background-canvas';
            this._canvas.setAttribute('aria-hidden', 'true');
            this._ctx = this._canvas.getContext('2d');
            this._ro = new ResizeObserver(() => { if (!this._cfg.animated) this._draw(); });
        }
        this._render();
    }

    disconnectedCallback() {
        cancelAnimationFrame(this._raf);
        this._raf = 0;
        window.removeEventListener('scroll', this._onScroll, true);
        this._unmount();
    }

    attributeChangedCallback(name, oldValue, value) {
        const key = ATTRS[name], def = DEFAULTS[key];
        let v = value ?? def;
        if (typeof def === 'number') v = Number.isFinite(parseFloat(value)) ? parseFloat(value) : def;
        else if (typeof def === 'boolean') v = value !== 'false';
        this._apply({ [key]: v });
        if (key === 'renderer') this._reportRenderer();
    }

    setRenderer(mode) {
        this._cfg.renderer = mode == null ? 'auto' : String(mode);
        this._reportRenderer();
        return ACTIVE;
    }

    getActiveRenderer() { return ACTIVE; }

    getConfig() { return JSON.stringify(this._cfg); }

    setConfig(json) {
        if (json == null || json === '') return;
        const value = typeof json === 'string' ? JSON.parse(json) : json;
        if (!value || typeof value !== 'object' || Array.isArray(value)) throw new Error('config must be a JSON object');
        this._apply(value);
    }

    generateRandom() {
        const r = Math.random, hue = Math.floor(r() * 360), round = (n) => Math.round(n * 100) / 100;
        const names = Object.keys(STYLES);
        this._apply({
            style: names[Math.floor(r() * names.length)], seed: Math.floor(r() * 10000),
            colors: [0, 1, 2].map((i) => `hsl(${(hue + i * 45) % 360}, 70%, ${30 + i * 18}%)`),
            speed: round(0.5 + r() * 1.5), scale: round(0.6 + r()), intensity: round(0.2 + r() * 0.6),
        });
        return this.getConfig();
    }

    checkWebGLSupport() { return webglSupported(); }

    _reportRenderer() {
        const requested = this._cfg.renderer;
        if (!this._canvas || requested === 'auto' || requested === ACTIVE) return;
        this.dispatchEvent(new CustomEvent('rennedex:renderer-changed', { detail: { renderer: ACTIVE }, bubbles: false }));
    }

    // Merges `partial` into the configuration, normalises it and redraws.
    _apply(partial) {
        const c = Object.assign(this._cfg, partial);
        c.style = String(c.style || DEFAULTS.style).toLowerCase();
        c.imageBehavior = String(c.imageBehavior || DEFAULTS.imageBehavior).toLowerCase();
        for (const k of ['speed', 'scale', 'intensity', 'parallaxSpeed']) c[k] = Number(c[k]) || 0;
        c.seed = Math.trunc(Number(c.seed) || 0);
        c.animated = c.animated !== false && c.animated !== 'false';
        c.colors = Array.isArray(c.colors) && c.colors.length ? c.colors.map(String) : null;
        if (c.seed !== this._randSeed) this._rand = Array.from({ length: 400 }, mulberry32(this._randSeed = c.seed));
        this._render();
    }

    _render() {
        if (!this._canvas || !this.isConnected) return;
        this._mount();
        const c = this._cfg, s = this._canvas.style, b = c.imageBehavior;
        s.backgroundColor = c.backgroundColor || '';
        s.backgroundImage = c.imageSrc ? `url(${JSON.stringify(c.imageSrc)})` : '';
        s.backgroundSize = b === 'contain' ? 'contain' : b === 'repeat' ? 'auto' : 'cover';
        s.backgroundRepeat = b === 'repeat' ? 'repeat' : 'no-repeat';
        s.backgroundPosition = 'center';
        window.removeEventListener('scroll', this._onScroll, true);
        if (b === 'followscroll' && c.imageSrc) {
            // capture: also hears scrolling containers, whose scroll events do not bubble
            window.addEventListener('scroll', this._onScroll, { capture: true, passive: true });
            this._parallax();
        }
        if (c.animated) {
            if (!this._raf) {
                this._last = 0;
                this._raf = requestAnimationFrame(this._onFrame);
            }
        } else {
            cancelAnimationFrame(this._raf);
            this._raf = 0;
            this._draw();
        }
    }

    // Puts the canvas into the target element (or this one).
    _mount() {
        const host = find(this._cfg.target) || this;
        if (host === this._host && this._canvas.parentNode === host) return;
        this._unmount();
        this._host = host;
        host.classList.add('rennedex-background-host');
        if (host !== this && getComputedStyle(host).position === 'static') {
            host.style.position = 'relative';
            this._positioned = true;
        }
        host.appendChild(this._canvas);
        this._ro.observe(host);
    }

    _unmount() {
        const host = this._host;
        if (!host) return;
        this._ro.unobserve(host);
        this._canvas.remove();
        host.classList.remove('rennedex-background-host');
        if (this._positioned) host.style.position = '';
        this._positioned = false;
        this._host = null;
    }

    _parallax() {
        const el = find(this._cfg.followSelector) || this._host;
        if (!el) return;
        const offset = -el.getBoundingClientRect().top * this._cfg.parallaxSpeed;
        this._canvas.style.backgroundPosition = `center calc(50% + ${offset.toFixed(1)}px)`;
    }

    _frame(now) {
        this._raf = 0;
        if (!this.isConnected || !this._cfg.animated) return;
        this._t += (this._last ? Math.min(0.1, (now - this._last) / 1000) : 0) * this._cfg.speed;
        this._last = now;
        this._draw();
        this._raf = requestAnimationFrame(this._onFrame);
    }

    _draw() {
        if (!this._host) return;
        const canvas = this._canvas, ctx = this._ctx, dpr = window.devicePixelRatio || 1;
        const w = this._host.clientWidth, h = this._host.clientHeight;
        const cw = Math.round(w * dpr), ch = Math.round(h * dpr);
        if (canvas.width !== cw || canvas.height !== ch) Object.assign(canvas, { width: cw, height: ch });
        ctx.setTransform(dpr, 0, 0, dpr, 0, 0);
        ctx.clearRect(0, 0, w, h);
        if (!w || !h) return;
        const c = this._cfg, colors = c.colors || DEFAULT_COLORS;
        const o = {
            colors, color: (i) => colors[i % colors.length], scale: c.scale > 0 ? c.scale : 1, r: this._rand,
            seed: c.seed, intensity: c.intensity, base: !c.backgroundColor && !c.imageSrc,
        };
        drawBackgroundStyle(ctx, w, h, this._t, c.style, o);
    }
}
