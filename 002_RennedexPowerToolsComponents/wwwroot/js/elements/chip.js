// <rennedex-chip text variant size selected disabled clickable closable avatar-text icon color-style
//                css-class manage-label>
// The host itself is the chip (.rennedex-chip .rennedex-chip-<variant>, .selected while selected).
// Blazor may render ChildContent inside the host (then manage-label="false" and no text span is
// made); those nodes are never touched: the avatar, icon, text and × are added beside them and
// CSS `order` keeps avatar/icon first and × last.
// Property: selected (setting it raises nothing).
// Events (only when not disabled): rennedex:click {} and then rennedex:change {selected} when a
// clickable chip is clicked (or Enter/Space); rennedex:close {} from the × of a closable chip.

export default class RennedexChip extends HTMLElement {
    static get observedAttributes() {
        return ['text', 'variant', 'selected', 'disabled', 'clickable', 'closable', 'avatar-text', 'icon',
            'color-style', 'css-class', 'manage-label'];
    }

    constructor() {
        super();
        this._selected = false;
        this._addedClasses = [];
    }

    get selected() { return this._selected; }
    set selected(value) {
        this._selected = !!value;
        this._render();
    }

    connectedCallback() {
        if (!this._close) {
            this._avatar = this._part('span', 'rennedex-chip-avatar');
            this._icon = this._part('i', 'rennedex-chip-icon');
            this._icon.setAttribute('aria-hidden', 'true');
            this._content = this._part('span', 'rennedex-chip-content');
            this._close = this._part('button', 'rennedex-chip-close');
            this._close.type = 'button';
            this._close.setAttribute('aria-label', 'Remove');
            this._close.textContent = '×';
            this._close.addEventListener('click', (e) => {
                e.stopPropagation();
                if (!this.hasAttribute('disabled')) this._fire('close', {});
            });
            this.addEventListener('click', () => this._activate());
            this.addEventListener('keydown', (e) => {
                if (e.target !== this || (e.key !== 'Enter' && e.key !== ' ')) return;
                e.preventDefault();
                this._activate();
            });
        }
        this._render();
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (name === 'selected') this._selected = newValue !== null;
        this._render();
    }

    _part(tag, className) {
        const node = document.createElement(tag);
        node.className = className;
        this.appendChild(node);
        return node;
    }

    _fire(name, detail) {
        this.dispatchEvent(new CustomEvent(`rennedex:${name}`, { detail, bubbles: false }));
    }

    _activate() {
        if (!this.hasAttribute('clickable') || this.hasAttribute('disabled')) return;
        this._fire('click', {});
        this._selected = !this._selected;
        this._render();
        this._fire('change', { selected: this._selected });
    }

    _render() {
        if (!this._close) return;
        const variant = ['outlined', 'soft'].includes(this.getAttribute('variant')) ? this.getAttribute('variant') : 'filled';
        const clickable = this.hasAttribute('clickable') && !this.hasAttribute('disabled');
        const avatar = this.getAttribute('avatar-text') || '';
        const icon = this.getAttribute('icon') || '';

        // Host classes: ours, then css-class; only the classes added here are ever removed.
        const classes = ['rennedex-chip', `rennedex-chip-${variant}`,
            ...(this.getAttribute('css-class') || '').split(/\s+/).filter(Boolean)];
        if (this._selected) classes.push('selected');
        this.classList.remove(...this._addedClasses);
        this.classList.add(...classes);
        this._addedClasses = classes;
        this.style.cssText = this.getAttribute('color-style') || '';

        this._avatar.textContent = avatar;
        this._avatar.hidden = !avatar;
        this._icon.className = `rennedex-chip-icon ${icon}`;
        this._icon.hidden = !icon;
        this._content.textContent = this.getAttribute('text') || '';
        this._content.hidden = this.getAttribute('manage-label') === 'false';
        this._close.hidden = !this.hasAttribute('closable');
        this._close.disabled = this.hasAttribute('disabled');

        if (clickable) {
            this.setAttribute('role', 'button');
            this.setAttribute('tabindex', '0');
            this.setAttribute('aria-pressed', String(this._selected));
        } else {
            this.removeAttribute('role');
            this.removeAttribute('tabindex');
            this.removeAttribute('aria-pressed');
        }
    }
}
