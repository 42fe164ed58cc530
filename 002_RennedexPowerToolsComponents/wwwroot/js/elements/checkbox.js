// <rennedex-checkbox checked indeterminate label label-placement size disabled box-color-style css-class>
// A visually hidden native check box (focus, Space and label clicks come for free) drawn as
// .rennedex-checkbox-box (.checked / .indeterminate) with an SVG tick or dash.
// Property: checked (setting it updates the box and raises nothing).
// Event: rennedex:change {checked: bool} when the user toggles the box.
// label-placement and size are styled from the host attributes in toggles.css.

export default class RennedexCheckbox extends HTMLElement {
    static get observedAttributes() {
        return ['checked', 'indeterminate', 'label', 'disabled', 'box-color-style', 'css-class'];
    }

    constructor() {
        super();
        this._checked = false;
        this._indeterminate = false;
        this._addedClasses = [];
    }

    get checked() { return this._checked; }
    set checked(value) {
        this._checked = !!value;
        this._render();
    }

    connectedCallback() {
        if (!this._input) {
            this.innerHTML = `<label class="rennedex-checkbox">
<input type="checkbox" class="rennedex-checkbox-input">
<span class="rennedex-checkbox-box"><svg viewBox="0 0 16 16" aria-hidden="true">
<path class="rennedex-checkbox-tick" d="M3.5 8.5l3 3 6-7"/><path class="rennedex-checkbox-dash" d="M4 8h8"/></svg></span>
<span class="rennedex-checkbox-label"></span></label>`;
            this._wrapper = this.firstElementChild;
            this._input = this.querySelector('input');
            this._box = this.querySelector('.rennedex-checkbox-box');
            this._label = this.querySelector('.rennedex-checkbox-label');
            this._input.addEventListener('change', () => {
                this._checked = this._input.checked;
                this._indeterminate = false; // a user click clears the mixed state, as natively
                this._render();
                this.dispatchEvent(new CustomEvent('rennedex:change',
                    { detail: { checked: this._checked }, bubbles: false }));
            });
        }
        this._render();
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (name === 'checked') this._checked = newValue !== null;
        if (name === 'indeterminate') this._indeterminate = newValue !== null;
        this._render();
    }

    _render() {
        if (!this._input) return;
        const on = this._checked;
        this._input.checked = on;
        this._input.indeterminate = this._indeterminate;
        this._input.disabled = this.hasAttribute('disabled');
        this._box.classList.toggle('checked', on && !this._indeterminate);
        this._box.classList.toggle('indeterminate', this._indeterminate);
        this._wrapper.classList.toggle('rennedex-checkbox-checked', on);
        // The C# colour style is meant for a ticked (or mixed) box only.
        this._box.style.cssText = on || this._indeterminate ? this.getAttribute('box-color-style') || '' : '';
        const label = this.getAttribute('label') || '';
        this._label.textContent = label;
        this._label.hidden = !label;
        if (!label) this._input.setAttribute('aria-label', 'Check box');
        else this._input.removeAttribute('aria-label');

        const classes = (this.getAttribute('css-class') || '').split(/\s+/).filter(Boolean);
        this.classList.remove(...this._addedClasses);
        this.classList.add(...classes);
        this._addedClasses = classes;
    }
}
