// <rennedex-numeric-input valid css-class input-style value placeholder disabled min max step>
// A native number box (class .rennedex-numeric-input, plus valid/invalid). Numbers in the attributes
// use the invariant culture. The C# renders the label, message, preview and slider around it.
// Property: value (number, set without an event).
// Events: `rennedex:change` {value: number} whenever the text is a valid number, {value: null} when
// the box is emptied; `rennedex:focus` {}; `rennedex:blur` {}.
export default class RennedexNumericInput extends HTMLElement {
    static get observedAttributes() {
        return ['valid', 'css-class', 'input-style', 'value', 'placeholder', 'disabled', 'min', 'max', 'step'];
    }

    connectedCallback() {
        if (this._input) return;
        const input = document.createElement('input');
        input.type = 'number';
        input.inputMode = 'decimal';
        input.addEventListener('input', () => {
            // A half-typed number ("-", "1e") also reads as "", but as bad input: it is not sent.
            if (input.value === '') {
                if (!input.validity.badInput) this._emit('change', { value: null });
                return;
            }
            const n = Number(input.value);
            if (Number.isFinite(n)) this._emit('change', { value: n });
        });
        input.addEventListener('focus', () => this._emit('focus', {}));
        input.addEventListener('blur', () => this._emit('blur', {}));
        this._input = input;
        this.appendChild(input);
        this._render();
        this.value = this._pending ?? this.getAttribute('value');
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (!this._input) return;
        // While the user types, the attribute lags a keystroke behind: the text box leads.
        if (name === 'value') { if (document.activeElement !== this._input) this.value = newValue; }
        else this._render();
    }

    get value() {
        const n = this._input ? Number(this._input.value) : Number(this._pending);
        return Number.isFinite(n) ? n : null;
    }
    set value(v) {
        if (!this._input) { this._pending = v; return; }
        const text = v == null || v === '' ? '' : String(Number(v));
        // Text that already means this number ("2." for 2) is left as typed.
        const current = this._input.value;
        if (text === '' ? current === '' : current !== '' && Number(current) === Number(text)) return;
        this._input.value = text;
    }

    _render() {
        const input = this._input;
        const valid = this.getAttribute('valid') !== 'false';
        input.className = `rennedex-numeric-input ${valid ? 'valid' : 'invalid'} ${this.getAttribute('css-class') || ''}`.trim();
        input.setAttribute('aria-invalid', valid ? 'false' : 'true');
        input.style.cssText = this.getAttribute('input-style') || '';
        input.placeholder = this.getAttribute('placeholder') || '';
        input.disabled = this.hasAttribute('disabled');
        for (const name of ['min', 'max', 'step']) {
            const v = this.getAttribute(name);
            if (v == null || v === '') input.removeAttribute(name); else input.setAttribute(name, v);
        }
    }

    _emit(name, detail) {
        this.dispatchEvent(new CustomEvent(`rennedex:${name}`, { detail, bubbles: false }));
    }
}
