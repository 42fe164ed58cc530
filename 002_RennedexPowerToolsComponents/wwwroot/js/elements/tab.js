// <rennedex-tab mode alignment position background-color border-color border-width css-class style-attr>
// Blazor renders one child per tab: div[data-tab-text][data-tab-disabled][data-tab-visible]
// [data-tab-css-class], holding an optional hidden span[data-tab-icon-content] and the content.
// The element adds a header (.rennedex-tab-header with .rennedex-tab-header-item buttons) and shows
// only the active child; it never moves Blazor's divs. Tabs register late, so child changes are
// followed. Property: value (active index, set without an event).
// Event: `rennedex:change` {value: index} when the user picks an enabled tab.
export default class RennedexTab extends HTMLElement {
    static get observedAttributes() {
        return ['mode', 'alignment', 'position', 'background-color', 'border-color', 'border-width', 'css-class', 'style-attr'];
    }

    constructor() {
        super();
        this._value = 0;
        this._observer = new MutationObserver(() => this._render());
    }

    connectedCallback() {
        if (!this._header) {
            this._header = document.createElement('div');
            this._header.setAttribute('role', 'tablist');
            this._header.addEventListener('click', e => {
                const item = e.target.closest('.rennedex-tab-header-item');
                if (!item || item.disabled) return;
                const index = Number(item.dataset.index);
                if (index === this._value) return;
                this._value = index;
                this._render();
                this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value: index }, bubbles: false }));
            });
            this.prepend(this._header);
        }
        this._observer.observe(this, { childList: true, subtree: true, attributes: true, attributeFilter: ['data-tab-text', 'data-tab-disabled', 'data-tab-visible', 'data-tab-css-class'] });
        this._render();
    }

    disconnectedCallback() {
        this._observer.disconnect();
    }

    attributeChangedCallback() {
        if (this._header) this._render();
    }

    get value() { return this._value; }
    set value(v) {
        this._value = Number(v) || 0;
        if (this._header) this._render();
    }

    _tabs() {
        return [...this.children].filter(c => c !== this._header && c.hasAttribute('data-tab-text'));
    }

    _render() {
        // Changes made here must not wake the observer again.
        this._observer.disconnect();
        const tabs = this._tabs();
        const position = this.getAttribute('position') || 'top';
        this.className = ['rennedex-tab', `rennedex-tab-${this.getAttribute('mode') || 'contained'}`,
            `rennedex-tab-${position}`, `rennedex-tab-align-${this.getAttribute('alignment') || 'start'}`,
            this.getAttribute('css-class') || ''].join(' ').trim();
        this.style.cssText = this.getAttribute('style-attr') || '';
        const bg = this.getAttribute('background-color');
        const border = this.getAttribute('border-color');
        const width = this.getAttribute('border-width');
        if (bg) this.style.setProperty('--isa-tab-bg', bg);
        if (border) this.style.setProperty('--isa-tab-border-color', border);
        if (width) this.style.setProperty('--isa-tab-border-width', width);
        this._header.className = 'rennedex-tab-header';
        if (position === 'bottom' || position === 'right') this.append(this._header); else this.prepend(this._header);

        this._header.replaceChildren(...tabs.map((tab, i) => {
            const item = document.createElement('button');
            item.type = 'button';
            item.dataset.index = String(i);
            item.setAttribute('role', 'tab');
            item.setAttribute('aria-selected', i === this._value ? 'true' : 'false');
            item.className = `rennedex-tab-header-item ${i === this._value ? 'rennedex-tab-active' : ''} ${tab.dataset.tabCssClass || ''}`.trim();
            item.disabled = tab.dataset.tabDisabled === 'true';
            item.hidden = tab.dataset.tabVisible === 'false';
            const icon = tab.querySelector(':scope > [data-tab-icon-content]');
            if (icon) {
                const span = document.createElement('span');
                span.className = 'rennedex-tab-icon';
                span.innerHTML = icon.innerHTML;
                item.append(span);
            }
            item.append(document.createTextNode(tab.dataset.tabText || ''));
            return item;
        }));

        tabs.forEach((tab, i) => {
            tab.classList.add('rennedex-tab-content');
            tab.hidden = i !== this._value || tab.dataset.tabVisible === 'false';
        });
        this._observer.observe(this, { childList: true, subtree: true, attributes: true, attributeFilter: ['data-tab-text', 'data-tab-disabled', 'data-tab-visible', 'data-tab-css-class'] });
    }
}
