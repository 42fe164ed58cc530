// <rennedex-text-area css-class input-style rows max-length placeholder value disabled>
// A native textarea (class .rennedex-textarea) carrying the attributes; the C# renders the counter
// and font buttons around it. Property: value (set without an event).
// Events: `rennedex:input` {value} on every change; `rennedex:focus` {}; `rennedex:blur` {}.
export default class RennedexTextArea extends HTMLElement {
    static get observedAttributes() {
        return ['css-class', 'input-style', 'rows', 'max-length', 'placeholder', 'value', 'disabled'];
    }

    connectedCallback() {
        if (this._textarea) return;
        const textarea = document.createElement('textarea');
        textarea.addEventListener('input', () => this._emit('input', { value: textarea.value }));
        textarea.addEventListener('focus', () => this._emit('focus', {}));
        textarea.addEventListener('blur', () => this._emit('blur', {}));
        this._textarea = textarea;
        this.appendChild(textarea);
        this._render();
        this.value = this._pending ?? this.getAttribute('value') ?? '';
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (!this._textarea) return;
        // While the user types, the attribute lags behind the text box.
        if (name === 'value') { if (document.activeElement !== this._textarea) this.value = newValue ?? ''; }
        else this._render();
    }

    get value() { return this._textarea ? this._textarea.value : this._pending ?? ''; }
    set value(v) {
        if (!this._textarea) { this._pending = v; return; }
        const text = v ?? '';
        if (this._textarea.value !== text) this._textarea.value = text;
    }

    _render() {
        const t = this._textarea;
        t.className = `rennedex-textarea ${this.getAttribute('css-class') || ''}`.trim();
        t.style.cssText = this.getAttribute('input-style') || '';
        t.rows = parseInt(this.getAttribute('rows'), 10) || 3;
        t.placeholder = this.getAttribute('placeholder') || '';
        t.disabled = this.hasAttribute('disabled');
        const max = parseInt(this.getAttribute('max-length'), 10);
        if (max > 0) t.maxLength = max; else t.removeAttribute('maxlength');
    }

    _emit(name, detail) {
        this.dispatchEvent(new CustomEvent(`rennedex:${name}`, { detail, bubbles: false }));
    }
}
