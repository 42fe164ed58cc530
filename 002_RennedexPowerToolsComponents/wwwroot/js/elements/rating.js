// <rennedex-rating value max precision readonly disabled show-label label size color-style css-class>
// The host (.rennedex-rating) holds `max` stars (.rennedex-rating-star .filled/.half/.empty: an
// empty SVG star with a clipped filled copy over it) and a value label (hidden by show-label="false";
// `label` replaces the number). color-style is the filled colour ("#ffc107", "rgb(…)").
// Pointing previews a value; a click picks it (precision="half": the left half of star n gives
// n - 0.5). Arrow keys step by 1 or 0.5. readonly and disabled take no input.
// Property: value (number; setting it raises nothing).
// Event: rennedex:change {value: number} when the user picks a value.

const STAR = '<svg viewBox="0 0 24 24" aria-hidden="true"><path d="M12 2l3.09 6.26L22 9.27l-5 4.87 '
    + '1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01z"/></svg>';

export default class RennedexRating extends HTMLElement {
    static get observedAttributes() {
        return ['value', 'max', 'precision', 'readonly', 'disabled', 'show-label', 'label', 'color-style', 'css-class'];
    }

    constructor() {
        super();
        this._value = 0;
        this._hover = null;
        this._addedClasses = [];
    }

    get value() { return this._value; }
    set value(v) {
        this._value = Number(v) || 0;
        this._render();
    }

    get _interactive() { return !this.hasAttribute('readonly') && !this.hasAttribute('disabled'); }
    get _max() { return Math.max(1, parseInt(this.getAttribute('max'), 10) || 5); }
    get _step() { return this.getAttribute('precision') === 'half' ? 0.5 : 1; }

    connectedCallback() {
        if (!this._stars) {
            this.innerHTML = '<span class="rennedex-rating-stars"></span><span class="rennedex-rating-label"></span>';
            this._stars = this.firstElementChild;
            this._label = this.lastElementChild;
            this._stars.addEventListener('mousemove', (e) => {
                const v = this._pointValue(e);
                if (v !== null && v !== this._hover) { this._hover = v; this._render(); }
            });
            this._stars.addEventListener('mouseleave', () => { this._hover = null; this._render(); });
            this._stars.addEventListener('click', (e) => this._pick(this._pointValue(e)));
            this._stars.addEventListener('keydown', (e) => {
                const dir = { ArrowRight: 1, ArrowUp: 1, ArrowLeft: -1, ArrowDown: -1 }[e.key];
                if (!dir) return;
                e.preventDefault();
                this._pick(Math.min(this._max, Math.max(0, this._value + dir * this._step)));
            });
        }
        this._render();
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (name === 'value') this._value = parseFloat(newValue) || 0;
        this._render();
    }

    // The value under the pointer, or null when not over a star or input is off.
    _pointValue(e) {
        const star = e.target.closest('.rennedex-rating-star');
        if (!star || !this._interactive) return null;
        const n = Number(star.dataset.index);
        const rect = star.getBoundingClientRect();
        return this._step === 0.5 && e.clientX - rect.left < rect.width / 2 ? n - 0.5 : n;
    }

    _pick(v) {
        if (v === null || !this._interactive) return;
        this._value = v;
        this._render();
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value: v }, bubbles: false }));
    }

    _render() {
        if (!this._stars) return;
        const max = this._max;
        while (this._stars.children.length < max) {
            const star = document.createElement('span');
            star.dataset.index = String(this._stars.children.length + 1);
            star.innerHTML = `${STAR}<span class="rennedex-rating-star-fill">${STAR}</span>`;
            this._stars.appendChild(star);
        }
        while (this._stars.children.length > max) this._stars.lastElementChild.remove();
        const shown = this._hover ?? this._value;
        for (const star of this._stars.children) {
            const n = Number(star.dataset.index);
            const state = shown >= n ? 'filled' : shown >= n - 0.5 ? 'half' : 'empty';
            star.className = `rennedex-rating-star ${state}`;
        }

        const interactive = this._interactive;
        this._stars.setAttribute('role', 'slider');
        this._stars.setAttribute('aria-valuemin', '0');
        this._stars.setAttribute('aria-valuemax', String(max));
        this._stars.setAttribute('aria-valuenow', String(this._value));
        this._stars.setAttribute('aria-readonly', String(!interactive));
        if (interactive) this._stars.tabIndex = 0;
        else this._stars.removeAttribute('tabindex');
        this._label.textContent = this.getAttribute('label') || String(this._value);
        this._label.hidden = this.getAttribute('show-label') === 'false';
        this.style.setProperty('--rennedex-rating-color', this.getAttribute('color-style') || '#ffc107');

        const classes = ['rennedex-rating', ...(this.getAttribute('css-class') || '').split(/\s+/).filter(Boolean)];
        this.classList.remove(...this._addedClasses);
        this.classList.add(...classes);
        this._addedClasses = classes;
    }
}
