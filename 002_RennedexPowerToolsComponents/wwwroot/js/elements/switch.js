// <rennedex-switch checked label label-placement size disabled track-color-style css-class>
// A visually hidden native check box with role="switch" (focus and Space come for free) drawn as
// .rennedex-switch-track (.active while on) with a .rennedex-switch-thumb. label-placement
// "inside" moves the label text into the track; the other placements and size are styled from
// the host attributes in toggles.css.
// Property: checked (setting it moves the switch and raises nothing).
// Event: rennedex:change {checked: bool} when the user flips the switch.

export default class RennedexSwitch extends HTMLElement {
    static get observedAttributes() {
        return ['checked', 'label', 'label-placement', 'disabled', 'track-color-style', 'css-class'];
    }

    constructor() {
        super();
        this._checked = false;
        this._addedClasses = [];
    }

    get checked() { return this._checked; }
    set checked(value) {
        this._checked = !!value;
        this._render();
    }

    connectedCallback() {
        if (!this._input) {
            this.innerHTML = `<label class="rennedex-switch">
<input type="checkbox" role="switch" class="rennedex-switch-input">
<span class="rennedex-switch-track"><span class="rennedex-switch-thumb"></span></span>
<span class="rennedex-switch-label"></span></label>`;
            this._wrapper = this.firstElementChild;
            this._input = this.querySelector('input');
            this._track = this.querySelector('.rennedex-switch-track');
            this._label = this.querySelector('.rennedex-switch-label');
            this._input.addEventListener('change', () => {
                this._checked = this._input.checked;
                this._render();
                this.dispatchEvent(new CustomEvent('rennedex:change',
                    { detail: { checked: this._checked }, bubbles: false }));
            });
        }
        this._render();
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (name === 'checked') this._checked = newValue !== null;
        this._render();
    }

    _render() {
        if (!this._input) return;
        const on = this._checked;
        this._input.checked = on;
        this._input.disabled = this.hasAttribute('disabled');
        this._track.classList.toggle('active', on);
        // The C# track colour is meant for the "on" state only.
        this._track.style.cssText = on ? this.getAttribute('track-color-style') || '' : '';
        const label = this.getAttribute('label') || '';
        this._label.textContent = label;
        this._label.hidden = !label;
        if (!label) this._input.setAttribute('aria-label', 'Switch');
        else this._input.removeAttribute('aria-label');
        const inside = this.getAttribute('label-placement') === 'inside';
        if (inside !== (this._label.parentNode === this._track)) {
            if (inside) this._track.appendChild(this._label);
            else this._wrapper.appendChild(this._label);
        }

        const classes = (this.getAttribute('css-class') || '').split(/\s+/).filter(Boolean);
        this.classList.remove(...this._addedClasses);
        this.classList.add(...classes);
        this._addedClasses = classes;
    }
}
