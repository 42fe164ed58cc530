// <rennedex-multi-select>: several choices from a list, shown as removable tags and a popup.
//
// Attributes: placeholder, filterable ("false" makes the text box read-only), min-filter-length,
//   disabled, css-class, force-open, hide-scrollbar (present hides the list's scrollbar), width,
//   dropdown-list-width, dropdown-list-item-width-padding, dropdown-list-item-height-padding,
//   max-selections (no more can be chosen once reached), allow-custom (Enter adds the typed text).
// Properties: items (string[], set before value), value (string[]). Setting them raises no event.
// Events: rennedex:change {value: [..]} whenever the user adds or removes a selection.
// Blazor renders nothing inside the element, so it owns its children.

import { upgradeProp } from './calendar.js';

export default class RennedexMultiSelect extends HTMLElement {
    static get observedAttributes() {
        return ['placeholder', 'filterable', 'min-filter-length', 'disabled', 'css-class', 'force-open',
            'hide-scrollbar', 'width', 'dropdown-list-width', 'dropdown-list-item-width-padding',
            'dropdown-list-item-height-padding', 'max-selections', 'allow-custom'];
    }

    constructor() {
        super();
        this._items = [];
        this._value = [];
        this._open = false;
        this._shown = [];   // the items currently listed (after filtering)
        this._active = -1;  // keyboard-highlighted index into _shown
        this._onDocDown = (e) => { if (!this.contains(e.target)) this._setOpen(false); };
    }

    get items() { return this._items; }
    set items(v) {
        this._items = Array.isArray(v) ? v.map(String) : [];
        this._render();
    }

    get value() { return this._value.slice(); }
    set value(v) {
        this._value = Array.isArray(v) ? v.map(String) : [];
        this._render();
    }

    connectedCallback() {
        upgradeProp(this, 'items');
        upgradeProp(this, 'value');
        if (!this._input) this._build();
        this._render();
    }

    disconnectedCallback() {
        document.removeEventListener('pointerdown', this._onDocDown, true);
        this._open = false;
    }

    attributeChangedCallback() { this._render(); }

    _build() {
        this.innerHTML = `
<div class="rennedex-multiselect-input-wrapper">
  <span class="rennedex-multiselect-chips"></span>
  <input class="rennedex-multiselect-input" type="text" autocomplete="off" role="combobox" aria-haspopup="listbox">
  <span class="rennedex-multiselect-arrow" aria-hidden="true"></span>
</div>
<div class="rennedex-multiselect-popup" hidden>
  <div class="rennedex-multiselect-list" role="listbox" aria-multiselectable="true"></div>
</div>`;
        this._chips = this.querySelector('.rennedex-multiselect-chips');
        this._input = this.querySelector('.rennedex-multiselect-input');
        this._popup = this.querySelector('.rennedex-multiselect-popup');
        this._list = this.querySelector('.rennedex-multiselect-list');

        this.querySelector('.rennedex-multiselect-input-wrapper').addEventListener('click', (e) => {
            const remove = e.target.closest('.rennedex-multiselect-chip-remove');
            if (remove) return this._remove(this._value[Number(remove.dataset.index)]);
            if (e.target === this._input && this._open) return;
            this._setOpen(!this._open);
            if (this._open) this._input.focus();
        });
        this._input.addEventListener('input', () => {
            this._setOpen(true);
            this._active = -1;
            this._render();
        });
        this._list.addEventListener('click', (e) => {
            const item = e.target.closest('.rennedex-multiselect-item');
            if (item) this._toggle(this._shown[Number(item.dataset.index)]);
        });
        this.addEventListener('keydown', (e) => this._onKey(e));
    }

    _isOpen() { return this._open || this.hasAttribute('force-open'); }

    _atMax() {
        const max = parseInt(this.getAttribute('max-selections'), 10);
        return Number.isFinite(max) && this._value.length >= max;
    }

    _setOpen(open) {
        if (open && this.hasAttribute('disabled')) return;
        if (open === this._open) return;
        this._open = open;
        if (open) document.addEventListener('pointerdown', this._onDocDown, true);
        else document.removeEventListener('pointerdown', this._onDocDown, true);
        this._active = -1;
        this._render();
    }

    _onKey(e) {
        if (this.hasAttribute('disabled')) return;
        if (e.key === 'ArrowDown' || e.key === 'ArrowUp') {
            e.preventDefault();
            if (!this._isOpen()) return this._setOpen(true);
            const n = this._shown.length;
            if (!n) return;
            const step = e.key === 'ArrowDown' ? 1 : -1;
            this._active = this._active < 0 ? (step > 0 ? 0 : n - 1) : (this._active + step + n) % n;
            this._render();
        } else if (e.key === 'Enter') {
            e.preventDefault();
            const text = this._input.value.trim();
            const exact = this._items.find((i) => i.toLowerCase() === text.toLowerCase());
            if (this._isOpen() && this._active >= 0) this._toggle(this._shown[this._active]);
            else if (text && exact !== undefined) this._toggle(exact);
            else if (text && this.hasAttribute('allow-custom') && !this._value.includes(text)) this._toggle(text);
            else this._setOpen(!this._open);
        } else if (e.key === 'Escape' && this._open) {
            e.stopPropagation();
            this._setOpen(false);
        } else if (e.key === 'Tab') {
            this._setOpen(false);
        }
    }

    _toggle(item) {
        if (item == null || this.hasAttribute('disabled')) return;
        if (this._value.includes(item)) return this._remove(item);
        if (this._atMax()) return;
        this._value = [...this._value, item];
        this._input.value = '';
        this._changed();
    }

    _remove(item) {
        if (item == null || this.hasAttribute('disabled')) return;
        this._value = this._value.filter((v) => v !== item);
        this._changed();
    }

    _changed() {
        this._render();
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value: this._value.slice() }, bubbles: false }));
    }

    _render() {
        if (!this._input) return;
        const disabled = this.hasAttribute('disabled');
        if (disabled && this._open) this._setOpen(false);
        const open = this._isOpen();
        const extra = (this.getAttribute('css-class') || '').trim();
        this.className = `rennedex-multiselect${open ? ' open' : ''}${disabled ? ' disabled' : ''}${extra ? ' ' + extra : ''}`;
        this.style.width = this.getAttribute('width') || '';
        this._input.disabled = disabled;
        this._input.readOnly = this.getAttribute('filterable') === 'false' && !this.hasAttribute('allow-custom');
        this._input.placeholder = this._value.length ? '' : (this.getAttribute('placeholder') || '');
        this._input.setAttribute('aria-expanded', String(open));
        this._popup.hidden = !open;
        this._popup.style.width = this.getAttribute('dropdown-list-width') || '';
        this._popup.style.setProperty('--rennedex-item-pad-x', this.getAttribute('dropdown-list-item-width-padding') || '0px');
        this._popup.style.setProperty('--rennedex-item-pad-y', this.getAttribute('dropdown-list-item-height-padding') || '0px');
        this._list.classList.toggle('hide-scrollbar', this.hasAttribute('hide-scrollbar'));

        this._chips.replaceChildren(...this._value.map((v, i) => {
            const chip = document.createElement('span');
            chip.className = 'rennedex-multiselect-chip' + (this._items.includes(v) ? '' : ' custom');
            chip.innerHTML = '<span></span><button type="button" class="rennedex-multiselect-chip-remove">\u00d7</button>';
            chip.firstChild.textContent = v;
            chip.lastChild.dataset.index = String(i);
            chip.lastChild.disabled = disabled;
            chip.lastChild.setAttribute('aria-label', 'Remove ' + v);
            return chip;
        }));

        const text = this._input.value.trim().toLowerCase();
        const min = parseInt(this.getAttribute('min-filter-length'), 10);
        const filtering = this.getAttribute('filterable') !== 'false' && text.length > 0 && text.length >= (min || 0);
        this._shown = filtering ? this._items.filter((i) => i.toLowerCase().includes(text)) : this._items.slice();
        const full = this._atMax();
        this._list.replaceChildren(...this._shown.map((item, i) => {
            const el = document.createElement('div');
            const selected = this._value.includes(item);
            const blocked = full && !selected;
            el.className = 'rennedex-multiselect-item' + (selected ? ' selected' : '') +
                (blocked ? ' disabled' : '') + (i === this._active ? ' active' : '');
            el.setAttribute('role', 'option');
            el.setAttribute('aria-selected', String(selected));
            if (blocked) el.setAttribute('aria-disabled', 'true');
            el.dataset.index = String(i);
            el.innerHTML = `<span class="rennedex-multiselect-item-check-box${selected ? ' checked' : ''}" aria-hidden="true"></span><span></span>`;
            el.lastChild.textContent = item;
            return el;
        }));
        const active = this._list.children[this._active];
        if (active) active.scrollIntoView({ block: 'nearest' });
    }
}
