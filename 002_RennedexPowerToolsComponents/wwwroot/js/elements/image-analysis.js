// <rennedex-image-analysis width height full-screen lasso>
// The drawing surface of RennedexImageAnalysis: a canvas (sized by width/height, the picture scaled to
// fit and keeping its aspect ratio) and a small toolbar with a fullscreen button. The .NET side does the
// whole analysis; this element only loads, shows and hands back pixels. Blazor renders the component's
// buttons beside the element, not inside it; any child nodes are kept anyway.
// Property (setProps): analysis, one of
//   {src} → loads the image and fires rennedex:image-loaded {width, height, pixels: [RGBA ints]};
//   {composited: {pixels (Base64 string or byte array), width, height}} → draws those pixels;
//   {selection: [{x, y}] | null} → draws or clears the selection outline (image pixel coordinates);
//   {webgl} is ignored (isWebGLSupported() is false, so .NET composites on the CPU).
// Attributes: lasso → the pointer draws a free-hand polygon; on release rennedex:lasso-complete
//   {points: [{x, y}]} (integer image pixels). full-screen → asks for element fullscreen.
// Events: rennedex:image-loaded, rennedex:lasso-complete, rennedex:fullscreen-changed {isFullScreen}.
// Methods: isWebGLSupported() → false, renderToDataUrl(base64, width, height) → PNG data URL,
//   downloadDataUrl(url, name), getSnapshotDataUrl() → PNG data URL of the pixels the canvas shows
//   (the selection outline lies on an overlay and is not part of it).

import { upgradeProp } from './calendar.js';

const SVG_NS = 'http://www.w3.org/2000/svg';
// Four corner brackets; currentColor follows the button's text colour.
const FULLSCREEN_ICON = '<svg viewBox="0 0 16 16" width="16" height="16" aria-hidden="true" fill="none" '
    + 'stroke="currentColor" stroke-width="1.6"><path d="M1.5 5.5v-4h4M10.5 1.5h4v4M14.5 10.5v4h-4M5.5 14.5h-4v-4"/></svg>';

// A byte[] arrives from System.Text.Json as a Base64 string; a plain array is accepted as well.
function toBytes(pixels) {
    if (typeof pixels !== 'string') return Uint8ClampedArray.from(pixels || []);
    const text = atob(pixels);
    const bytes = new Uint8ClampedArray(text.length);
    for (let i = 0; i < text.length; i++) bytes[i] = text.charCodeAt(i);
    return bytes;
}

function toImageData(pixels, width, height) {
    const bytes = toBytes(pixels);
    if (!width || !height || bytes.length !== width * height * 4) return null;
    return new ImageData(bytes, width, height);
}

function cssSize(value) {
    if (value == null || value === '') return '';
    return /^\d+(\.\d+)?$/.test(value) ? `${value}px` : value;
}

export default class RennedexImageAnalysis extends HTMLElement {
    static get observedAttributes() {
        return ['width', 'height', 'full-screen', 'lasso'];
    }

    constructor() {
        super();
        this._analysis = null;
        this._image = null;          // ImageData shown (original or composite); none → no lasso
        this._selection = null;      // [{x, y}] outline, image pixels
        this._drawing = null;        // points of the lasso being drawn
        this._loadToken = 0;
        this._isFullScreen = false;
        this._onFullscreenChange = () => this._fullscreenChanged();
        // Browsers leave fullscreen on Esc themselves; this covers those that pass the key to the page.
        this._onKeyDown = (e) => {
            if (e.key === 'Escape' && this._isFullScreen) this._setFullscreen(false);
        };
    }

    connectedCallback() {
        if (!this._surface) this._build();
        document.addEventListener('fullscreenchange', this._onFullscreenChange);
        document.addEventListener('keydown', this._onKeyDown);
        this._applySize();
        if (this.hasAttribute('full-screen')) this._setFullscreen(true);
        upgradeProp(this, 'analysis');
    }

    disconnectedCallback() {
        document.removeEventListener('fullscreenchange', this._onFullscreenChange);
        document.removeEventListener('keydown', this._onKeyDown);
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (!this._surface) return;
        if (name === 'width' || name === 'height') this._applySize();
        else if (name === 'full-screen') this._setFullscreen(newValue !== null);
        else if (name === 'lasso' && newValue === null && this._drawing) {
            this._drawing = null;
            this._renderOutlines();
        }
    }

    // The surface is appended beside any child nodes; they are never removed.
    _build() {
        this._surface = document.createElement('div');
        this._surface.className = 'rennedex-image-analysis-surface';
        this._canvas = document.createElement('canvas');
        this._canvas.className = 'rennedex-image-analysis-canvas';
        this._canvas.width = 1;
        this._canvas.height = 1;
        this._ctx = this._canvas.getContext('2d');
        const toolbar = document.createElement('div');
        toolbar.className = 'rennedex-image-analysis-toolbar';
        this._fsButton = document.createElement('button');
        this._fsButton.type = 'button';
        this._fsButton.className = 'rennedex-image-analysis-fullscreen';
        this._fsButton.innerHTML = FULLSCREEN_ICON;
        this._fsButton.addEventListener('click', () => this._setFullscreen(!this._isFullScreen));
        toolbar.appendChild(this._fsButton);
        // The outlines lie on an SVG in image coordinates, fitted like the canvas, so they stay thin
        // lines at any scale and never enter the canvas pixels.
        this._overlay = document.createElementNS(SVG_NS, 'svg');
        this._overlay.setAttribute('class', 'rennedex-image-analysis-overlay');
        this._overlay.setAttribute('preserveAspectRatio', 'xMidYMid meet');
        this._outline = document.createElementNS(SVG_NS, 'polygon');
        this._path = document.createElementNS(SVG_NS, 'polyline');
        this._overlay.append(this._outline, this._path);
        this._surface.append(this._canvas, this._overlay, toolbar);
        this.appendChild(this._surface);
        this._updateFsButton();

        this._canvas.addEventListener('pointerdown', (e) => this._lassoStart(e));
        this._canvas.addEventListener('pointermove', (e) => this._lassoMove(e));
        this._canvas.addEventListener('pointerup', (e) => this._lassoEnd(e));
        this._canvas.addEventListener('pointercancel', () => { this._drawing = null; this._renderOutlines(); });
    }

    _applySize() {
        this._surface.style.width = cssSize(this.getAttribute('width'));
        this._surface.style.height = cssSize(this.getAttribute('height'));
    }

    get analysis() { return this._analysis; }
    set analysis(value) {
        this._analysis = value;
        if (!value || typeof value !== 'object' || !this._surface) return;
        if (typeof value.src === 'string' && value.src) this._load(value.src);
        if (value.composited) {
            const c = value.composited;
            const data = toImageData(c.pixels, c.width, c.height);
            if (data) this._show(data);
        }
        if ('selection' in value) {
            this._selection = Array.isArray(value.selection) && value.selection.length > 2 ? value.selection : null;
            this._renderOutlines();
        }
    }

    async _load(src) {
        const token = ++this._loadToken;
        const img = new Image();
        img.src = src;
        try {
            await img.decode();
        } catch {
            console.warn(`rennedex-image-analysis: could not load "${src}"`);
            return;
        }
        if (token !== this._loadToken) return; // a newer src was set meanwhile
        const width = img.naturalWidth, height = img.naturalHeight;
        const work = document.createElement('canvas');
        work.width = width;
        work.height = height;
        const ctx = work.getContext('2d', { willReadFrequently: true });
        ctx.drawImage(img, 0, 0);
        const data = ctx.getImageData(0, 0, width, height);
        this._show(data);
        this.dispatchEvent(new CustomEvent('rennedex:image-loaded', {
            detail: { width, height, pixels: Array.from(data.data) }, bubbles: false,
        }));
    }

    _show(data) {
        this._image = data;
        if (this._canvas.width !== data.width || this._canvas.height !== data.height) {
            this._canvas.width = data.width;
            this._canvas.height = data.height;
            this._overlay.setAttribute('viewBox', `0 0 ${data.width} ${data.height}`);
        }
        this._ctx.putImageData(data, 0, 0);
    }

    // The stored selection (closed) and the lasso being drawn (open); pixel centres are at +0.5.
    _renderOutlines() {
        const list = (points) => (points || []).map((p) => `${p.x + 0.5},${p.y + 0.5}`).join(' ');
        this._outline.setAttribute('points', list(this._selection));
        this._path.setAttribute('points', list(this._drawing));
    }

    // The canvas is drawn with object-fit: contain, so the picture is centred in the box.
    _scale() {
        const rect = this._canvas.getBoundingClientRect();
        const w = this._canvas.width, h = this._canvas.height;
        const scale = Math.min(rect.width / w, rect.height / h);
        return { scale, left: rect.left + (rect.width - w * scale) / 2, top: rect.top + (rect.height - h * scale) / 2 };
    }

    _toImage(e) {
        const { scale, left, top } = this._scale();
        const clamp = (v, max) => Math.min(max - 1, Math.max(0, Math.round(v)));
        return {
            x: clamp((e.clientX - left) / scale, this._canvas.width),
            y: clamp((e.clientY - top) / scale, this._canvas.height),
        };
    }

    _lassoStart(e) {
        if (!this.hasAttribute('lasso') || !this._image || e.button !== 0) return;
        e.preventDefault();
        this._canvas.setPointerCapture(e.pointerId);
        this._drawing = [this._toImage(e)];
        this._renderOutlines();
    }

    _lassoMove(e) {
        if (!this._drawing) return;
        const p = this._toImage(e);
        const last = this._drawing[this._drawing.length - 1];
        // Points closer than two image pixels add nothing but payload.
        if (Math.abs(p.x - last.x) + Math.abs(p.y - last.y) < 2) return;
        this._drawing.push(p);
        this._renderOutlines();
    }

    _lassoEnd(e) {
        if (!this._drawing) return;
        this._lassoMove(e);
        const points = this._drawing;
        this._drawing = null;
        this._renderOutlines();
        if (points.length < 3) return; // .NET needs an area
        this.dispatchEvent(new CustomEvent('rennedex:lasso-complete', { detail: { points }, bubbles: false }));
    }

    _setFullscreen(on) {
        if (on && document.fullscreenElement !== this && this.requestFullscreen) {
            // Fails without a user gesture (e.g. the attribute set at load); the page stays as it is.
            this.requestFullscreen().catch(() => {});
        } else if (!on && document.fullscreenElement === this) {
            document.exitFullscreen().catch(() => {});
        }
    }

    _fullscreenChanged() {
        const isFullScreen = document.fullscreenElement === this;
        if (isFullScreen === this._isFullScreen) return;
        this._isFullScreen = isFullScreen;
        this._updateFsButton();
        this.dispatchEvent(new CustomEvent('rennedex:fullscreen-changed', { detail: { isFullScreen }, bubbles: false }));
    }

    _updateFsButton() {
        const label = this._isFullScreen ? 'Exit full screen' : 'Full screen';
        this._fsButton.title = label;
        this._fsButton.setAttribute('aria-label', label);
        this._fsButton.setAttribute('aria-pressed', String(this._isFullScreen));
    }

    isWebGLSupported() {
        return false;
    }

    renderToDataUrl(pixels, width, height) {
        const data = toImageData(pixels, width, height);
        if (!data) return '';
        const canvas = document.createElement('canvas');
        canvas.width = width;
        canvas.height = height;
        canvas.getContext('2d').putImageData(data, 0, 0);
        return canvas.toDataURL('image/png');
    }

    downloadDataUrl(url, name) {
        const a = document.createElement('a');
        a.href = url;
        a.download = name || 'image.png';
        a.style.display = 'none';
        document.body.appendChild(a);
        a.click();
        a.remove();
    }

    getSnapshotDataUrl() {
        return this._canvas ? this._canvas.toDataURL('image/png') : '';
    }
}
