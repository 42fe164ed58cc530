// <rennedex-dropdown>: single choice from a list, shown as an input-like trigger and a popup.
//
// Attributes: placeholder, filterable, min-filter-length, disabled, css-class, force-open,
//   hide-scrollbar ("false" shows the list's scrollbar), width, dropdown-list-width,
//   dropdown-list-item-width-padding, dropdown-list-item-height-padding.
// Properties: items (string[], set before value), value (string). Setting them raises no event.
// Events: rennedex:change {value} when the user picks another item (click, or Up/Down + Enter).
// Blazor renders nothing inside the element, so it owns its children.

import { upgradeProp } from './calendar.js';

export default class RennedexDropdown extends HTMLElement {
    static get observedAttributes() {
        return ['placeholder', 'filterable', 'min-filter-length', 'disabled', 'css-class', 'force-open',
            'hide-scrollbar', 'width', 'dropdown-list-width', 'dropdown-list-item-width-padding',
            'dropdown-list-item-height-padding'];
    }

    constructor() {
        super();
        this._items = [];
        this._value = '';
        this._open = false;
        this._shown = [];   // the items currently listed (after filtering)
        this._active = -1;  // keyboard-highlighted index into _shown
        this._onDocDown = (e) => { if (!this.contains(e.target)) this._setOpen(false); };
    }

    get items() { return this._items; }
    set items(v) {
        this._items = Array.isArray(v) ? v.map(String) : [];
        this._renderList();
    }

    get value() { return this._value; }
    set value(v) {
        this._value = v == null ? '' : String(v);
        this._render();
        this._renderList();
    }

    connectedCallback() {
        upgradeProp(this, 'items');
        upgradeProp(this, 'value');
        if (!this._trigger) this._build();
        this._render();
        this._renderList();
    }

    disconnectedCallback() {
        document.removeEventListener('pointerdown', this._onDocDown, true);
        this._open = false;
    }

    attributeChangedCallback() {
        this._render();
        this._renderList();
    }

    _build() {
        this.innerHTML = `
<div class="rennedex-dropdown-input-wrapper">
  <input class="rennedex-dropdown-input" type="text" readonly role="combobox" aria-haspopup="listbox">
  <span class="rennedex-dropdown-arrow" aria-hidden="true"></span>
</div>
<div class="rennedex-dropdown-popup" hidden>
  <input class="rennedex-dropdown-filter" type="text" autocomplete="off" aria-label="Filter">
  <div class="rennedex-dropdown-list" role="listbox"></div>
</div>`;
        this._trigger = this.querySelector('.rennedex-dropdown-input');
        this._popup = this.querySelector('.rennedex-dropdown-popup');
        this._filter = this.querySelector('.rennedex-dropdown-filter');
        this._list = this.querySelector('.rennedex-dropdown-list');

        this.querySelector('.rennedex-dropdown-input-wrapper')
            .addEventListener('click', () => this._setOpen(!this._open));
        this._filter.addEventListener('input', () => {
            this._renderList();
            this._setActive(this._shown.length ? 0 : -1);
        });
        this._list.addEventListener('click', (e) => {
            const item = e.target.closest('.rennedex-dropdown-item');
            if (item) this._pick(this._shown[Number(item.dataset.index)]);
        });
        this.addEventListener('keydown', (e) => this._onKey(e));
    }

    _isOpen() { return this._open || this.hasAttribute('force-open'); }

    _setOpen(open) {
        if (open && this.hasAttribute('disabled')) return;
        if (open === this._open) return;
        this._open = open;
        if (open) {
            document.addEventListener('pointerdown', this._onDocDown, true);
            this._filter.value = '';
        } else {
            document.removeEventListener('pointerdown', this._onDocDown, true);
        }
        this._render();
        this._renderList();
        if (open) {
            this._setActive(this._shown.indexOf(this._value));
            if (this.hasAttribute('filterable')) this._filter.focus();
        }
    }

    _onKey(e) {
        if (this.hasAttribute('disabled')) return;
        const open = this._isOpen();
        if (e.key === 'ArrowDown' || e.key === 'ArrowUp') {
            e.preventDefault();
            if (!open) return this._setOpen(true);
            const n = this._shown.length;
            if (!n) return;
            const step = e.key === 'ArrowDown' ? 1 : -1;
            this._setActive(this._active < 0 ? (step > 0 ? 0 : n - 1) : (this._active + step + n) % n);
        } else if (e.key === 'Enter' || (e.key === ' ' && e.target === this._trigger)) {
            e.preventDefault();
            if (!open) this._setOpen(true);
            else if (this._active >= 0) this._pick(this._shown[this._active]);
            else if (e.key === ' ') this._setOpen(false);
        } else if (e.key === 'Escape' && this._open) {
            e.stopPropagation();
            this._setOpen(false);
            this._trigger.focus();
        } else if (e.key === 'Tab') {
            this._setOpen(false);
        }
    }

    _pick(item) {
        if (item == null || this.hasAttribute('disabled')) return;
        const changed = item !== this._value;
        this._value = item;
        this._setOpen(false);
        this._trigger.focus();
        this._render();
        this._renderList();
        if (changed) this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value: item }, bubbles: false }));
    }

    _setActive(index) {
        this._active = index;
        this._list.querySelectorAll('.rennedex-dropdown-item').forEach((el, i) => {
            el.classList.toggle('active', i === index);
            if (i === index) el.scrollIntoView({ block: 'nearest' });
        });
    }

    _render() {
        if (!this._trigger) return;
        const disabled = this.hasAttribute('disabled');
        if (disabled && this._open) this._setOpen(false);
        const open = this._isOpen();
        const extra = (this.getAttribute('css-class') || '').trim();
        this.className = `rennedex-dropdown${open ? ' open' : ''}${disabled ? ' disabled' : ''}${extra ? ' ' + extra : ''}`;
        this._trigger.value = this._value;
        this._trigger.placeholder = this.getAttribute('placeholder') || '';
        this._trigger.disabled = disabled;
        this._trigger.setAttribute('aria-expanded', String(open));
        this._popup.hidden = !open;
        this._filter.hidden = !this.hasAttribute('filterable');
        this._list.classList.toggle('hide-scrollbar', this.getAttribute('hide-scrollbar') !== 'false');
        this.style.width = this.getAttribute('width') || '';
        this._popup.style.width = this.getAttribute('dropdown-list-width') || '';
        this._popup.style.setProperty('--rennedex-item-pad-x', this.getAttribute('dropdown-list-item-width-padding') || '0px');
        this._popup.style.setProperty('--rennedex-item-pad-y', this.getAttribute('dropdown-list-item-height-padding') || '0px');
    }

    _renderList() {
        if (!this._list) return;
        const text = this._filter.value.trim().toLowerCase();
        const min = parseInt(this.getAttribute('min-filter-length'), 10);
        const filtering = this.hasAttribute('filterable') && text.length > 0 && text.length >= (min || 0);
        this._shown = filtering ? this._items.filter((i) => i.toLowerCase().includes(text)) : this._items.slice();
        this._list.replaceChildren(...this._shown.map((item, i) => {
            const el = document.createElement('div');
            const selected = item === this._value;
            el.className = 'rennedex-dropdown-item' + (selected ? ' selected' : '') + (i === this._active ? ' active' : '');
            el.setAttribute('role', 'option');
            el.setAttribute('aria-selected', String(selected));
            el.dataset.index = String(i);
            el.innerHTML = '<span class="rennedex-dropdown-item-text"></span><span class="rennedex-dropdown-item-check" aria-hidden="true"></span>';
            el.firstChild.textContent = item;
            if (selected) el.lastChild.textContent = '\u2713';
            return el;
        }));
    }
}
