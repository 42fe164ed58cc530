// <rennedex-animation-effect effect width height z-index container-style color speed fade-speed
//     min-speed-threshold spread water-line horizon-fade collision rain-angle angle strength zoom depth
//     quality transparency blur-level zoom-factor bounce-count bounce-strength renderer animation-start>
// Wraps Blazor ChildContent (never touched, only animated) and plays `effect` when animation-start
// appears (or is present on connect):
// * zoom-in/out, slide-in/out-*, instant: one-shot animations of the child elements (Web Animations),
//   entrances overshoot bounce-count times by bounce-strength %; exits leave the content hidden.
// * perspective, refraction: one-shot move into a 3D tilt / blurred, skewed pose that then follows
//   angle, strength, zoom, depth, blur-level and transparency live.
// * water-ripple, sea-water, rain: drawn on a 2D canvas overlay until animation-start is removed.
// Methods: getActiveRenderer() → 'css' | 'canvas2d'; getRendererState() → {webglSupported, renderer}.
// Events: rennedex:animation-end {} when a one-shot effect finishes, or when a canvas effect is
// stopped (animation-start removed and not re-added within 200 ms); rennedex:renderer-changed
// {renderer} when the active renderer differs from the requested one; rennedex:webgl-not-supported {}
// when WebGL was wanted for a canvas effect but is missing.

const CANVAS_EFFECTS = ['water-ripple', 'sea-water', 'rain'];
const GEOMETRY = ['angle', 'strength', 'zoom', 'depth', 'blur-level', 'transparency'];
const SLIDES = {
    left: (k) => `translateX(${-100 * k}%)`,
    right: (k) => `translateX(${100 * k}%)`,
    top: (k) => `translateY(${-100 * k}%)`,
    bottom: (k) => `translateY(${100 * k}%)`,
};

let webglSupported = null;
function checkWebGL() {
    if (webglSupported === null) {
        try {
            const canvas = document.createElement('canvas');
            webglSupported = !!(canvas.getContext('webgl2') || canvas.getContext('webgl'));
        } catch {
            webglSupported = false;
        }
    }
    return webglSupported;
}

export default class RennedexAnimationEffect extends HTMLElement {
    static get observedAttributes() {
        return ['effect', 'width', 'height', 'z-index', 'container-style', 'renderer', 'animation-start', ...GEOMETRY];
    }

    constructor() {
        super();
        this._animations = [];
        this._token = 0;
        this._posed = false;
        this._running = false;
        this._frame = 0;
        this._items = [];
        this._splashes = [];
        this._lastReported = null;
        this._webglReported = false;
        this._tick = (time) => this._draw(time);
        this._onPointerMove = (e) => this._pointer(e);
    }

    connectedCallback() {
        if (!this._canvas) {
            this._canvas = document.createElement('canvas');
            this._canvas.className = 'rennedex-animation-effect-canvas';
            this._canvas.hidden = true;
            this._canvas.setAttribute('aria-hidden', 'true');
            this._ctx = this._canvas.getContext('2d');
            this.appendChild(this._canvas);
            this._applyBox();
            if (this.hasAttribute('animation-start')) queueMicrotask(() => this._play());
        } else if (this._running) {
            this._startLoop();
        }
        this.addEventListener('pointermove', this._onPointerMove);
        this.addEventListener('pointerdown', this._onPointerMove);
        this._resizer = new ResizeObserver(() => this._resize());
        this._resizer.observe(this);
    }

    disconnectedCallback() {
        this.removeEventListener('pointermove', this._onPointerMove);
        this.removeEventListener('pointerdown', this._onPointerMove);
        if (this._resizer) this._resizer.disconnect();
        cancelAnimationFrame(this._frame);
        this._frame = 0;
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (!this._canvas || oldValue === newValue) return;
        if (name === 'animation-start') {
            // Blazor applies a render's attributes one by one: wait until all of them are in. A host
            // restarts by removing and re-adding the attribute; that restart is not reported as an end.
            clearTimeout(this._endTimer);
            if (newValue !== null) {
                queueMicrotask(() => this._play());
            } else if (this._running) {
                this._stop();
                this._endTimer = setTimeout(() => this._fire('animation-end', {}), 200);
            }
        } else if (name === 'effect') {
            this._reset();
            if (this.hasAttribute('animation-start') && CANVAS_EFFECTS.includes(oldValue)) {
                queueMicrotask(() => this._play());
            }
        } else if (name === 'renderer') {
            this._lastReported = null;
        } else if (GEOMETRY.includes(name)) {
            if (this._posed) {
                const pose = this._pose();
                this._animate([this._lastPose, pose], 300);
                this._lastPose = pose;
            }
        } else {
            this._applyBox();
        }
    }

    get effect() { return this.getAttribute('effect') || 'none'; }

    getActiveRenderer() {
        return CANVAS_EFFECTS.includes(this.effect) ? 'canvas2d' : 'css';
    }

    getRendererState() {
        return { webglSupported: checkWebGL(), renderer: this.getActiveRenderer() };
    }

    _num(name, fallback) {
        const value = parseFloat(this.getAttribute(name));
        return Number.isFinite(value) ? value : fallback;
    }

    _fire(name, detail) {
        this.dispatchEvent(new CustomEvent(`rennedex:${name}`, { detail, bubbles: false }));
    }

    _applyBox() {
        this.style.cssText = this.getAttribute('container-style') || '';
        this.style.width = this.getAttribute('width') || '100%';
        this.style.height = this.getAttribute('height') || '100%';
        const z = parseInt(this.getAttribute('z-index'), 10);
        if (Number.isFinite(z)) this.style.zIndex = String(z);
    }

    // The wrapped content: every child element except our canvas.
    _targets() {
        return [...this.children].filter((node) => node !== this._canvas);
    }

    _reset() {
        this._token++;
        this._animations.forEach((animation) => animation.cancel());
        this._animations = [];
        this._posed = false;
        if (this._running) this._stop();
    }

    _play() {
        if (!this.isConnected || !this.hasAttribute('animation-start')) return;
        this._reset();
        this._reportRenderer();
        const effect = this.effect;
        if (CANVAS_EFFECTS.includes(effect)) {
            this._items = [];
            this._splashes = [];
            this._running = true;
            this._canvas.hidden = false;
            this._resize();
            this._startLoop();
            return;
        }
        const duration = Math.min(5000, Math.max(150, 2400 / Math.max(0.1, this._num('speed', 3))));
        const [kind, dir] = effect.startsWith('slide-') ? effect.split('-').slice(1) : [effect, ''];
        let frames = null;
        if (kind === 'in' || kind === 'zoom-in' || kind === 'out' || kind === 'zoom-out') {
            const move = dir ? SLIDES[dir] : (k) => `scale(${1 - k})`;
            frames = (kind === 'in' || kind === 'zoom-in') ? this._entrance(move) : [
                { transform: move(0), opacity: 1, easing: 'ease-in' },
                { transform: move(1), opacity: 0 },
            ];
        } else if (effect === 'perspective') {
            frames = [{ transform: 'none', opacity: 1, easing: 'ease-out' }, this._pose()];
        } else if (effect === 'refraction') {
            const wobble = this._num('strength', 50) / 20;
            frames = [{ transform: 'none', filter: 'none', opacity: 1 },
                { transform: `skewY(${wobble}deg)`, offset: 0.3 },
                { transform: `skewY(${-wobble / 2}deg)`, offset: 0.6 }, this._pose()];
        } else if (effect !== 'instant') {
            return; // none plays nothing
        }
        const token = this._token;
        const finished = frames ? this._animate(frames, duration) : new Promise(requestAnimationFrame);
        this._posed = effect === 'perspective' || effect === 'refraction';
        this._lastPose = frames && frames[frames.length - 1];
        finished.then(() => {
            if (token === this._token) this._fire('animation-end', {});
        }, () => {});
    }

    // Keyframes for an entrance: displacement 1 → 0, then decaying overshoots past the rest position.
    _entrance(move) {
        const count = Math.max(0, Math.round(this._num('bounce-count', 0)));
        const strength = this._num('bounce-strength', 5) / 100;
        const main = count ? 0.6 : 1;
        const frames = [{ transform: move(1), opacity: 0, offset: 0, easing: 'ease-out' },
            { transform: move(0), opacity: 1, offset: main, easing: 'ease-in-out' }];
        for (let i = 1; i <= count; i++) {
            const k = (i % 2 ? -strength : strength) / 2 ** (i - 1);
            frames.push({ transform: move(k), opacity: 1, offset: main + (1 - main) * (i - 0.5) / count });
            frames.push({ transform: move(0), opacity: 1, offset: main + (1 - main) * i / count });
        }
        return frames;
    }

    // The resting state of perspective and refraction, from the live geometry attributes.
    _pose() {
        const angle = this._num('angle', 0);
        const strength = this._num('strength', 50);
        const scale = this._num('zoom', 100) / 100;
        const distance = Math.max(150, 1200 - this._num('depth', 50) * 12);
        const opacity = 1 - Math.min(1, Math.max(0, this._num('transparency', 0)));
        if (this.effect === 'perspective') {
            // Tilt by strength × 0.4° around an in-plane axis turned by `angle` (0 = horizontal axis).
            const rad = angle * Math.PI / 180;
            const tilt = `rotate3d(${Math.cos(rad).toFixed(3)}, ${Math.sin(rad).toFixed(3)}, 0, ${strength * 0.4}deg)`;
            return { transform: `perspective(${distance}px) ${tilt} scale(${scale})`, opacity };
        }
        const blur = this._num('blur-level', 10) * strength / 500;
        return {
            transform: `perspective(${distance}px) rotateY(${angle / 4}deg) scale(${scale}) skewX(${angle / 8}deg)`,
            filter: `blur(${blur}px) saturate(1.3)`, opacity,
        };
    }

    // Plays frames on every wrapped element and holds the last one; resolves when all have finished.
    _animate(frames, duration) {
        const list = this._targets().map((el) => el.animate(frames, { duration, fill: 'forwards' }));
        this._animations.forEach((animation) => animation.cancel());
        this._animations = list;
        return Promise.all(list.map((animation) => animation.finished));
    }

    _reportRenderer() {
        const active = this.getActiveRenderer();
        const requested = this.getAttribute('renderer') || 'auto';
        if (CANVAS_EFFECTS.includes(this.effect) && (requested === 'auto' || requested === 'webgl2')
            && !checkWebGL() && !this._webglReported) {
            this._webglReported = true;
            this._fire('webgl-not-supported', {});
        }
        if (active !== requested && active !== this._lastReported) {
            this._lastReported = active;
            this._fire('renderer-changed', { renderer: active });
        }
    }

    _stop() {
        this._running = false;
        cancelAnimationFrame(this._frame);
        this._frame = 0;
        this._canvas.hidden = true;
        this._ctx.clearRect(0, 0, this._w || 0, this._h || 0);
    }

    _startLoop() {
        cancelAnimationFrame(this._frame);
        this._frame = requestAnimationFrame(this._tick);
    }

    _resize() {
        const ratio = window.devicePixelRatio || 1;
        this._w = this.clientWidth;
        this._h = this.clientHeight;
        this._canvas.width = Math.max(1, Math.round(this._w * ratio));
        this._canvas.height = Math.max(1, Math.round(this._h * ratio));
        this._ctx.setTransform(ratio, 0, 0, ratio, 0, 0);
    }

    _pointer(e) {
        if (!this._running || this.effect !== 'water-ripple') return;
        const now = performance.now();
        const moved = Math.hypot(e.movementX || 0, e.movementY || 0);
        if (e.type === 'pointermove' && (now - (this._lastRipple || 0) < 40
            || moved < this._num('min-speed-threshold', 1))) return;
        this._lastRipple = now;
        const box = this.getBoundingClientRect();
        this._items.push({ x: e.clientX - box.left, y: e.clientY - box.top, r: 2, a: e.type === 'pointerdown' ? 1 : 0.8 });
    }

    _draw(time) {
        if (!this._running) return;
        const ctx = this._ctx;
        const w = this._w, h = this._h;
        ctx.clearRect(0, 0, w, h);
        ctx.globalAlpha = Math.min(1, Math.max(0, this._num('transparency', 0)));
        ctx.fillStyle = ctx.strokeStyle = this.getAttribute('color') || 'rgba(255, 255, 255, 0.3)';
        if (ctx.globalAlpha > 0) ctx.fillRect(0, 0, w, h);
        const effect = this.effect;
        if (effect === 'water-ripple') this._drawRipples(ctx, w, h);
        else if (effect === 'sea-water') this._drawSea(ctx, w, h, time);
        else this._drawRain(ctx, w, h);
        ctx.globalAlpha = 1;
        this._frame = requestAnimationFrame(this._tick);
    }

    // Expanding rings that fade by fade-speed each frame; a few appear on their own as well.
    _drawRipples(ctx, w, h) {
        const speed = this._num('speed', 3);
        const fade = Math.max(0.002, this._num('fade-speed', 0.03));
        const strength = this._num('strength', 50);
        if (Math.random() < 0.03 * strength / 50) this._items.push({ x: Math.random() * w, y: Math.random() * h, r: 2, a: 0.6 });
        ctx.lineWidth = 1 + strength / 25;
        this._items = this._items.filter((ripple) => (ripple.a -= fade) > 0);
        for (const ripple of this._items) {
            ripple.r += speed;
            ctx.globalAlpha = ripple.a;
            ctx.beginPath();
            ctx.arc(ripple.x, ripple.y, ripple.r, 0, Math.PI * 2);
            ctx.moveTo(ripple.x + ripple.r * 0.6, ripple.y);
            ctx.arc(ripple.x, ripple.y, ripple.r * 0.6, 0, Math.PI * 2);
            ctx.stroke();
        }
    }

    // Wave layers below the water line (its height in % from the bottom); far layers are fainter.
    _drawSea(ctx, w, h, time) {
        const top = h * (1 - this._num('water-line', 30) / 100);
        const layers = 1 + Math.round(this._num('quality', 70) / 25);
        const amp = this._num('strength', 50) / 10;
        const phase = time * this._num('speed', 3) / 1000;
        const fadeHorizon = this.getAttribute('horizon-fade') !== 'false';
        for (let i = 0; i < layers; i++) {
            const base = top + (h - top) * i / layers;
            ctx.globalAlpha = fadeHorizon ? 0.3 + 0.7 * (i + 1) / layers : 0.8;
            ctx.beginPath();
            ctx.moveTo(0, h);
            for (let x = 0; x <= w; x += 8) {
                ctx.lineTo(x, base + amp * Math.sin(x / (40 + i * 15) + phase * (1 + i * 0.3) + i) + amp / 2 * Math.sin(x / 17 - phase));
            }
            ctx.lineTo(w, h);
            ctx.fill();
        }
    }

    // Streaks falling at rain-angle; each lands at a depth in the water-line band and may splash.
    _drawRain(ctx, w, h) {
        const strength = this._num('strength', 50);
        const speed = Math.max(this._num('min-speed-threshold', 1), this._num('speed', 3));
        const slope = Math.tan(this._num('rain-angle', 0) * Math.PI / 180);
        const spread = this._num('spread', 120) / 100;
        const band = h * Math.min(1, Math.max(0, this._num('water-line', 30) / 100));
        const fadeHorizon = this.getAttribute('horizon-fade') !== 'false';
        for (let i = 0; i < strength / 20; i++) {
            const vy = speed * (2.5 + Math.random() * 2);
            this._items.push({ x: Math.random() * (w + h * Math.abs(slope)) - (slope > 0 ? h * slope : 0),
                y: -20, vy, vx: vy * slope + (Math.random() - 0.5) * spread, land: h - Math.random() * band });
        }
        ctx.lineWidth = 1 + strength / 100;
        ctx.beginPath();
        this._items = this._items.filter((drop) => {
            drop.x += drop.vx;
            drop.y += drop.vy;
            if (drop.y >= drop.land) {
                if (this.getAttribute('collision') !== 'false') this._splashes.push({ x: drop.x, y: drop.land, r: 1, a: 1, far: drop.land });
                return false;
            }
            ctx.moveTo(drop.x, drop.y);
            ctx.lineTo(drop.x - drop.vx * 3, drop.y - drop.vy * 3);
            return true;
        });
        ctx.globalAlpha = 1;
        ctx.stroke();
        const fade = Math.max(0.01, this._num('fade-speed', 0.03)) * 2;
        this._splashes = this._splashes.filter((splash) => (splash.a -= fade) > 0);
        ctx.lineWidth = 1;
        for (const splash of this._splashes) {
            splash.r += speed * 0.4;
            ctx.globalAlpha = splash.a * (fadeHorizon && band ? 0.3 + 0.7 * (1 - (h - splash.far) / band) : 1);
            ctx.beginPath();
            ctx.ellipse(splash.x, splash.y, splash.r, splash.r / 3, 0, 0, Math.PI * 2);
            ctx.stroke();
        }
    }
}
