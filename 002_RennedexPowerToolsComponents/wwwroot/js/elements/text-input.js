// <rennedex-text-input type with-icon valid css-class input-style value placeholder disabled max-length>
// A native text box (class .rennedex-text-input). `type` is text, password or email; the C# switches
// it between password and text for its show/hide button, which it renders beside this element.
// Property: value (string, set without an event).
// Events: `rennedex:input` {value} on every keystroke; `rennedex:focus` {}; `rennedex:blur` {}.
export default class RennedexTextInput extends HTMLElement {
    static get observedAttributes() {
        return ['type', 'with-icon', 'valid', 'css-class', 'input-style', 'value', 'placeholder', 'disabled', 'max-length'];
    }

    connectedCallback() {
        if (this._input) return;
        const input = document.createElement('input');
        input.addEventListener('input', () => this._emit('input', { value: input.value }));
        input.addEventListener('focus', () => this._emit('focus', {}));
        input.addEventListener('blur', () => this._emit('blur', {}));
        this._input = input;
        this.appendChild(input);
        this._render();
        input.value = this._pending ?? this.getAttribute('value') ?? '';
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (!this._input) return;
        // While the user types, the attribute lags a keystroke behind: the text box leads.
        if (name === 'value') { if (document.activeElement !== this._input) this.value = newValue ?? ''; }
        else this._render();
    }

    get value() { return this._input ? this._input.value : (this._pending ?? ''); }
    set value(v) {
        const text = v == null ? '' : String(v);
        if (!this._input) { this._pending = text; return; }
        // Only a real change is written, so the caret stays put while the user types.
        if (this._input.value !== text) this._input.value = text;
    }

    _render() {
        const input = this._input;
        const type = (this.getAttribute('type') || 'text').toLowerCase();
        input.type = ['password', 'email', 'text'].includes(type) ? type : 'text';
        const valid = this.getAttribute('valid') !== 'false';
        input.className = ['rennedex-text-input', this.hasAttribute('with-icon') ? 'with-icon' : '',
            valid ? 'valid' : 'invalid', this.getAttribute('css-class') || ''].join(' ').replace(/\s+/g, ' ').trim();
        input.setAttribute('aria-invalid', valid ? 'false' : 'true');
        input.style.cssText = this.getAttribute('input-style') || '';
        input.placeholder = this.getAttribute('placeholder') || '';
        input.disabled = this.hasAttribute('disabled');
        const max = parseInt(this.getAttribute('max-length'), 10);
        if (max >= 0) input.maxLength = max; else input.removeAttribute('maxlength');
    }

    _emit(name, detail) {
        this.dispatchEvent(new CustomEvent(`rennedex:${name}`, { detail, bubbles: false }));
    }
}
