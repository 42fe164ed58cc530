// <rennedex-icon icon icon-style clickable css-class>
// Renders <i class="{icon}" style="{icon-style}"> (a Bootstrap Icons or Font Awesome glyph; the
// font's stylesheet is loaded by rennedexIcon.js). css-class goes onto the host.
// Event: rennedex:click {} on a click, or Enter/Space, when the icon is clickable.

export default class RennedexIcon extends HTMLElement {
    static get observedAttributes() {
        return ['icon', 'icon-style', 'clickable', 'css-class'];
    }

    constructor() {
        super();
        this._addedClasses = [];
    }

    connectedCallback() {
        if (!this._glyph) {
            this._glyph = document.createElement('i');
            this._glyph.setAttribute('aria-hidden', 'true');
            this.appendChild(this._glyph);
            this.addEventListener('click', () => this._activate());
            this.addEventListener('keydown', (e) => {
                if (e.key !== 'Enter' && e.key !== ' ') return;
                e.preventDefault();
                this._activate();
            });
        }
        this._render();
    }

    attributeChangedCallback() {
        this._render();
    }

    _activate() {
        if (this.hasAttribute('clickable')) {
            this.dispatchEvent(new CustomEvent('rennedex:click', { detail: {}, bubbles: false }));
        }
    }

    _render() {
        if (!this._glyph) return;
        this._glyph.className = this.getAttribute('icon') || '';
        this._glyph.style.cssText = this.getAttribute('icon-style') || '';
        if (this.hasAttribute('clickable')) {
            this.setAttribute('role', 'button');
            this.setAttribute('tabindex', '0');
        } else {
            this.removeAttribute('role');
            this.removeAttribute('tabindex');
        }

        const classes = (this.getAttribute('css-class') || '').split(/\s+/).filter(Boolean);
        this.classList.remove(...this._addedClasses);
        this.classList.add(...classes);
        this._addedClasses = classes;
    }
}
