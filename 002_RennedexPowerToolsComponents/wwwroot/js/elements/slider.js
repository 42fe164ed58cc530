// <rennedex-slider range min max step min-gap value value-low value-high label label-low label-high
//   show-ticks show-labels show-value ("true"/"false") value-format size root-style
//   low-value-color-style high-value-color-style css-class disabled>
// One native range input (.rennedex-slider-input), or two stacked ones when `range` is present; the
// low thumb never comes closer than min-gap to the high one. value-format is a .NET-style number
// format ("0", "0.0", "#,##0.00", "N0", "F1", "P0").
// Property: value (number, or {low, high} in range mode), set without an event.
// Event: `rennedex:input` {value: n} or {value: {low, high}} while the user drags or uses the keys.
export default class RennedexSlider extends HTMLElement {
    static get observedAttributes() {
        return ['range', 'min', 'max', 'step', 'min-gap', 'value', 'value-low', 'value-high', 'label', 'label-low',
            'label-high', 'show-ticks', 'show-labels', 'show-value', 'value-format', 'size', 'root-style',
            'low-value-color-style', 'high-value-color-style', 'css-class', 'disabled'];
    }

    connectedCallback() {
        if (this._root) return;
        this._root = document.createElement('div');
        this._root.innerHTML = `<div class="rennedex-slider-header"><span class="rennedex-slider-label"></span>
<span class="rennedex-slider-value"><span></span><span> – </span><span></span></span></div>
<div class="rennedex-slider-track-container"><div class="rennedex-slider-track"></div><div class="rennedex-slider-fill"></div>
<input type="range" class="rennedex-slider-input low"><input type="range" class="rennedex-slider-input high"></div>
<div class="rennedex-slider-ticks"></div>
<div class="rennedex-slider-labels"><span></span><span></span></div>`;
        this._low = this._root.querySelector('input.low');
        this._high = this._root.querySelector('input.high');
        [this._lowText, this._sep, this._highText] = this._root.querySelector('.rennedex-slider-value').children;
        for (const input of [this._low, this._high]) {
            input.addEventListener('input', () => this._onInput(input));
            input.addEventListener('pointerdown', () => {
                this._dragging = true;
                document.addEventListener('pointerup', () => { this._dragging = false; }, { once: true });
            });
        }
        this.appendChild(this._root);
        this._render();
        if (this._pending !== undefined) this.value = this._pending;
    }

    attributeChangedCallback() {
        if (this._root) this._render();
    }

    get _range() { return this.hasAttribute('range'); }
    _num(name, fallback) {
        const n = parseFloat(this.getAttribute(name));
        return Number.isFinite(n) ? n : fallback;
    }

    get value() {
        if (!this._root) return this._pending;
        return this._range ? { low: +this._low.value, high: +this._high.value } : +this._high.value;
    }
    set value(v) {
        if (!this._root) { this._pending = v; return; }
        if (this._busy() || v == null) return;
        if (typeof v === 'object') { this._low.value = v.low; this._high.value = v.high; }
        else this._high.value = v;
        this._update();
    }

    // Pushes from .NET lag behind the user's drag or key presses; applied then, they would pull the
    // thumb back. The element already holds what it sent, so it ignores them for a moment.
    _busy() { return this._dragging || performance.now() - (this._inputAt ?? -Infinity) < 500; }

    _onInput(input) {
        this._inputAt = performance.now();
        const gap = this._num('min-gap', 0);
        if (this._range) {
            // Hold the moved thumb min-gap away from the other one.
            if (input === this._low && +this._low.value > +this._high.value - gap) this._low.value = +this._high.value - gap;
            if (input === this._high && +this._high.value < +this._low.value + gap) this._high.value = +this._low.value + gap;
        }
        this._update();
        this.dispatchEvent(new CustomEvent('rennedex:input', { detail: { value: this.value }, bubbles: false }));
    }

    _render() {
        const root = this._root, range = this._range;
        const min = this._num('min', 0), max = this._num('max', 100), step = this._num('step', 1);
        root.className = `rennedex-slider ${this.getAttribute('size') || 'medium'}${range ? ' range' : ''} ${this.getAttribute('css-class') || ''}`.trim();
        root.style.cssText = this.getAttribute('root-style') || '';
        root.classList.toggle('disabled', this.hasAttribute('disabled'));
        for (const input of [this._low, this._high]) {
            Object.assign(input, { min, max, step: step > 0 ? step : 'any', disabled: this.hasAttribute('disabled') });
        }
        this._low.hidden = !range;
        this._low.setAttribute('aria-label', this.getAttribute('label-low') || 'Low');
        this._high.setAttribute('aria-label', range ? (this.getAttribute('label-high') || 'High') : (this.getAttribute('label') || 'Value'));
        root.querySelector('.rennedex-slider-label').textContent = this.getAttribute('label') || '';
        this._sep.hidden = !range;
        this._lowText.style.cssText = this.getAttribute('low-value-color-style') || '';
        this._highText.style.cssText = range ? this.getAttribute('high-value-color-style') || '' : '';
        root.querySelector('.rennedex-slider-value').hidden = this.getAttribute('show-value') === 'false';
        // One tick per step, or ten when the steps would be too dense to see.
        const ticks = root.querySelector('.rennedex-slider-ticks');
        const count = step > 0 && (max - min) / step <= 50 ? Math.round((max - min) / step) : 10;
        ticks.hidden = this.getAttribute('show-ticks') !== 'true' || max <= min;
        ticks.innerHTML = ticks.hidden ? '' : '<span></span>'.repeat(count + 1);
        const labels = root.querySelector('.rennedex-slider-labels');
        labels.hidden = this.getAttribute('show-labels') === 'false';
        labels.children[0].textContent = this._format(min);
        labels.children[1].textContent = this._format(max);
        // Attributes carry the value too; in range mode they come already clamped from .NET.
        if (!this._busy()) {
            if (range) {
                if (this.hasAttribute('value-low')) this._low.value = this._num('value-low', min);
                if (this.hasAttribute('value-high')) this._high.value = this._num('value-high', max);
            } else if (this.hasAttribute('value')) {
                this._high.value = this._num('value', min);
            }
        }
        this._update();
    }

    // Fill bar and the value text.
    _update() {
        const min = this._num('min', 0), max = this._num('max', 100), range = this._range;
        const pct = (v) => (max > min ? ((v - min) / (max - min)) * 100 : 0);
        const from = range ? pct(+this._low.value) : 0, to = pct(+this._high.value);
        const fill = this._root.querySelector('.rennedex-slider-fill');
        fill.style.left = `${from}%`;
        fill.style.width = `${to - from}%`;
        const low = this.getAttribute('label-low'), high = this.getAttribute('label-high');
        this._lowText.textContent = range ? `${low ? `${low}: ` : ''}${this._format(+this._low.value)}` : '';
        this._highText.textContent = `${range && high ? `${high}: ` : ''}${this._format(+this._high.value)}`;
    }

    // A small subset of .NET numeric formats, in the invariant culture.
    _format(n) {
        const fmt = this.getAttribute('value-format') || '0';
        const std = /^([NnFfPp])(\d{0,2})$/.exec(fmt);
        if (std) {
            const kind = std[1].toUpperCase(), digits = std[2] === '' ? 2 : Math.min(+std[2], 20);
            const v = kind === 'P' ? n * 100 : n;
            const text = v.toLocaleString('en-US', { minimumFractionDigits: digits, maximumFractionDigits: digits, useGrouping: kind !== 'F' });
            return kind === 'P' ? `${text} %` : text;
        }
        const m = /^([^#0,.]*)([#0,]*)(?:\.([0#]*))?(.*)$/.exec(fmt);
        if (!m || !m[2]) return String(n);
        const decimals = m[3] || '';
        const minDigits = (decimals.match(/0/g) || []).length;
        const v = (m[1] + m[4]).includes('%') ? n * 100 : n;
        const text = v.toLocaleString('en-US', { minimumFractionDigits: minDigits,
            maximumFractionDigits: decimals.length, useGrouping: m[2].includes(',') });
        return m[1] + text + m[4];
    }
}
