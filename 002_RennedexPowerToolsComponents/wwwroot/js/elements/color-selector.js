// <rennedex-color-selector show-hue-slider show-saturation show-lightness show-hex-input show-color-inputs
//   show-eye-dropper show-palette (each ="false" hides its part) show-alpha (present shows it) size
//   css-class trigger-css-class disabled>
// A swatch button (.rennedex-color-selector-trigger) that opens a popup (.rennedex-color-selector-popup)
// with hue/saturation/lightness (and alpha) sliders, a hex box, R/G/B boxes, an eye dropper where the
// browser has `EyeDropper`, and a palette.
// Properties: value ("#rrggbb"), paletteColors (array of CSS colours; null = default palette). Setting
// them raises no event.
// Event: `rennedex:change` {value: "#rrggbb"} (lower case; "#rrggbbaa" when alpha is shown and below 1).
const DEFAULT_PALETTE = ['#000000', '#495057', '#adb5bd', '#ffffff', '#dc3545', '#fd7e14', '#ffc107', '#198754',
    '#20c997', '#0dcaf0', '#0d6efd', '#6610f2', '#6f42c1', '#d63384', '#8b4513', '#f8d7da'];

// Any CSS colour → [r, g, b, a], or null when the text is no colour.
function parseColor(text) {
    if (typeof text !== 'string' || !text.trim() || !CSS.supports('color', text)) return null;
    const ctx = parseColor.ctx ??= document.createElement('canvas').getContext('2d');
    ctx.fillStyle = '#000';
    ctx.fillStyle = text; // the canvas normalises it to "#rrggbb" or "rgba(r, g, b, a)"
    const s = ctx.fillStyle;
    if (s.startsWith('#')) return [1, 3, 5].map((i) => parseInt(s.slice(i, i + 2), 16)).concat(1);
    const [r, g, b, a = 1] = s.match(/[\d.]+/g).map(Number);
    return [r, g, b, a];
}

function hslToRgb(h, s, l) {
    s /= 100; l /= 100;
    const a = s * Math.min(l, 1 - l);
    const f = (n) => { const k = (n + h / 30) % 12; return l - a * Math.max(-1, Math.min(k - 3, 9 - k, 1)); };
    return [f(0), f(8), f(4)].map((x) => Math.round(x * 255));
}

function rgbToHsl(r, g, b) {
    r /= 255; g /= 255; b /= 255;
    const max = Math.max(r, g, b), min = Math.min(r, g, b), d = max - min, l = (max + min) / 2;
    const s = d === 0 ? 0 : d / (1 - Math.abs(2 * l - 1));
    let h = 0;
    if (d !== 0) h = max === r ? 60 * (((g - b) / d) % 6) : max === g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
    return [h < 0 ? h + 360 : h, s * 100, l * 100];
}

const hex2 = (n) => Math.round(n).toString(16).padStart(2, '0');

export default class RennedexColorSelector extends HTMLElement {
    static get observedAttributes() {
        return ['show-hue-slider', 'show-saturation', 'show-lightness', 'show-alpha', 'show-hex-input',
            'show-color-inputs', 'show-eye-dropper', 'show-palette', 'disabled', 'css-class', 'size', 'trigger-css-class'];
    }

    constructor() {
        super();
        this._hsl = rgbToHsl(13, 110, 253);
        this._alpha = 1;
        this._palette = null;
        this._onDocPointer = (e) => { if (!this.contains(e.target)) this._open(false); };
    }

    connectedCallback() {
        if (this._root) return;
        const root = this._root = document.createElement('div');
        const slider = (part, key, max, text) => `<label class="rennedex-color-selector-row" data-part="${part}">
<span>${text}</span><input type="range" min="0" max="${max}" step="1" data-key="${key}" aria-label="${text}"></label>`;
        root.innerHTML = `<button type="button" class="rennedex-color-selector-trigger" aria-haspopup="dialog" aria-expanded="false">
<span class="rennedex-color-selector-swatch"></span></button>
<div class="rennedex-color-selector-popup" role="dialog" aria-label="Colour" hidden>
<div class="rennedex-color-selector-preview"></div>
${slider('show-hue-slider', 0, 360, 'H')}${slider('show-saturation', 1, 100, 'S')}${slider('show-lightness', 2, 100, 'L')}${slider('show-alpha', 3, 100, 'A')}
<div class="rennedex-color-selector-fields">
<input type="text" class="rennedex-color-selector-hex" data-part="show-hex-input" maxlength="9" spellcheck="false" aria-label="Hex">
<span class="rennedex-color-selector-rgb" data-part="show-color-inputs">${['R', 'G', 'B'].map((c, i) =>
        `<input type="number" min="0" max="255" data-channel="${i}" aria-label="${c}" title="${c}">`).join('')}</span>
<button type="button" class="rennedex-color-selector-eyedropper" data-part="show-eye-dropper" title="Pick from the screen" aria-label="Pick from the screen">
<svg viewBox="0 0 16 16" width="16" height="16" aria-hidden="true"><path fill="currentColor" d="M13.4 1.6a2 2 0 0 0-2.8 0L8.5 3.7 7.8 3 6.4 4.4l.7.7-5 5V13h2.9l5-5 .7.7 1.4-1.4-.7-.7 2.1-2.1a2 2 0 0 0 0-2.8zM3.5 12H3v-.5l4.8-4.8.5.5z"/></svg></button>
</div>
<div class="rennedex-color-selector-palette" data-part="show-palette"></div>
</div>`;
        this._trigger = root.querySelector('.rennedex-color-selector-trigger');
        this._popup = root.querySelector('.rennedex-color-selector-popup');
        this._hex = root.querySelector('.rennedex-color-selector-hex');
        this._trigger.addEventListener('click', () => this._open(this._popup.hidden));
        this._popup.addEventListener('keydown', (e) => {
            if (e.key === 'Escape') { this._open(false); this._trigger.focus(); }
        });
        root.querySelectorAll('input[data-key]').forEach((input) => input.addEventListener('input', () => {
            if (input.dataset.key === '3') this._alpha = input.value / 100;
            else this._hsl[input.dataset.key] = +input.value;
            this._changed(input);
        }));
        root.querySelectorAll('input[data-channel]').forEach((input) => input.addEventListener('input', () => {
            const rgb = this._rgb();
            rgb[input.dataset.channel] = Math.max(0, Math.min(255, Math.round(+input.value || 0)));
            this._hsl = rgbToHsl(...rgb);
            this._changed(input);
        }));
        this._hex.addEventListener('input', () => {
            const text = this._hex.value.trim().replace(/^#?/, '#');
            if (/^#([0-9a-f]{3}|[0-9a-f]{6}|[0-9a-f]{8})$/i.test(text)) this._apply(text, this._hex);
        });
        this._hex.addEventListener('change', () => this._sync());
        root.querySelector('.rennedex-color-selector-eyedropper').addEventListener('click', async () => {
            try {
                const result = await new window.EyeDropper().open();
                this._apply(result.sRGBHex);
            } catch { /* cancelled */ }
        });
        root.querySelector('.rennedex-color-selector-palette').addEventListener('click', (e) => {
            const chip = e.target.closest('[data-color]');
            if (chip) this._apply(chip.dataset.color);
        });
        this.appendChild(root);
        this._render();
        this._renderPalette();
        this._sync();
    }

    disconnectedCallback() {
        document.removeEventListener('pointerdown', this._onDocPointer);
    }

    attributeChangedCallback() {
        if (this._root) this._render();
    }

    get value() { return this._valueText(); }
    set value(v) {
        const c = parseColor(v);
        if (!c || v.toLowerCase() === this._valueText()) return;
        this._hsl = rgbToHsl(c[0], c[1], c[2]);
        this._alpha = c[3];
        if (this._root) this._sync();
    }

    get paletteColors() { return this._palette; }
    set paletteColors(list) {
        this._palette = Array.isArray(list) ? list : null;
        if (this._root) this._renderPalette();
    }

    _rgb() { return hslToRgb(...this._hsl); }
    _valueText() {
        const hex = '#' + this._rgb().map(hex2).join('');
        return this.hasAttribute('show-alpha') && this._alpha < 1 ? hex + hex2(this._alpha * 255) : hex;
    }

    // A colour picked by the user (palette, hex box, eye dropper).
    _apply(text, source) {
        const c = parseColor(text);
        if (!c) return;
        this._hsl = rgbToHsl(c[0], c[1], c[2]);
        this._alpha = c[3];
        this._changed(source);
    }

    _changed(source) {
        this._sync(source);
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value: this._valueText() }, bubbles: false }));
    }

    // Brings every part in line with the colour, except the box the user is typing in.
    _sync(source) {
        const rgb = this._rgb(), text = this._valueText(), [h, s, l] = this._hsl;
        this._root.querySelector('.rennedex-color-selector-swatch').style.background = text;
        this._root.querySelector('.rennedex-color-selector-preview').style.background = text;
        this._trigger.title = text;
        this._trigger.setAttribute('aria-label', `Colour ${text}`);
        if (source !== this._hex) this._hex.value = text;
        this._root.querySelectorAll('input[data-channel]').forEach((input) => {
            if (input !== source) input.value = rgb[input.dataset.channel];
        });
        const sliders = this._root.querySelectorAll('input[data-key]');
        [h, s, l, this._alpha * 100].forEach((v, i) => { if (sliders[i] !== source) sliders[i].value = Math.round(v); });
        // Slider tracks show the colours they lead to.
        const bg = (i, css) => { sliders[i].style.background = css; };
        bg(0, `linear-gradient(to right, ${[0, 60, 120, 180, 240, 300, 360].map((x) => `hsl(${x} ${s}% ${l}%)`).join(',')})`);
        bg(1, `linear-gradient(to right, hsl(${h} 0% ${l}%), hsl(${h} 100% ${l}%))`);
        bg(2, `linear-gradient(to right, #000, hsl(${h} ${s}% 50%), #fff)`);
        bg(3, `linear-gradient(to right, transparent, hsl(${h} ${s}% ${l}%))`);
        this._root.querySelectorAll('[data-color]').forEach((chip) => {
            const c = parseColor(chip.dataset.color);
            chip.classList.toggle('selected', !!c && '#' + c.slice(0, 3).map(hex2).join('') === text.slice(0, 7));
        });
    }

    _render() {
        const root = this._root;
        root.className = `rennedex-color-selector ${this.getAttribute('size') || 'medium'} ${this.getAttribute('css-class') || ''}`.trim();
        this._trigger.className = `rennedex-color-selector-trigger ${this.getAttribute('trigger-css-class') || ''}`.trim();
        const disabled = this.hasAttribute('disabled');
        this._trigger.disabled = disabled;
        if (disabled) this._open(false);
        root.querySelectorAll('[data-part]').forEach((el) => {
            const part = el.dataset.part;
            el.hidden = part === 'show-alpha' ? !this.hasAttribute(part)
                : this.getAttribute(part) === 'false' || (part === 'show-eye-dropper' && !('EyeDropper' in window));
        });
        this._sync();
    }

    _renderPalette() {
        const box = this._root.querySelector('.rennedex-color-selector-palette');
        box.replaceChildren(...(this._palette ?? DEFAULT_PALETTE).map((color) => {
            const chip = document.createElement('button');
            chip.type = 'button';
            chip.className = 'rennedex-color-selector-chip';
            chip.dataset.color = color;
            chip.title = color;
            chip.setAttribute('aria-label', color);
            chip.style.background = color;
            return chip;
        }));
        this._sync();
    }

    _open(open) {
        if (!this._popup || open === !this._popup.hidden) return;
        this._popup.hidden = !open;
        this._trigger.setAttribute('aria-expanded', String(open));
        if (open) document.addEventListener('pointerdown', this._onDocPointer);
        else document.removeEventListener('pointerdown', this._onDocPointer);
    }
}
