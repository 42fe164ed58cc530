// <rennedex-date-selector placeholder min max first-day-of-week render-style icon-css-class
//                         force-open disabled css-class>
// A read-only date field whose popup holds a month grid. min/max are 'yyyy-MM-dd'; days outside
// them are disabled. first-day-of-week: 0 = Sunday. render-style: 'fullwidth' (field with the
// popup below it at full width) or 'collapsed' (icon button only); force-open keeps the grid shown.
// Property `value` ('yyyy-MM-dd' or '') updates the display without an event.
// Event `rennedex:change` {value: 'yyyy-MM-dd'} when a day is picked, {value: ''} when cleared.

import { Calendar, PickerShell, intAttr, upgradeProp } from './calendar.js';

export default class RennedexDateSelector extends HTMLElement {
    static get observedAttributes() {
        return ['placeholder', 'min', 'max', 'first-day-of-week', 'render-style', 'icon-css-class',
            'force-open', 'disabled', 'css-class'];
    }

    constructor() {
        super();
        this._value = '';
        this._shell = null;
    }

    get value() { return this._value; }
    set value(v) {
        this._value = typeof v === 'string' ? v.slice(0, 10) : '';
        if (!this._shell) return;
        this._render();
        this._calendar.showDate(this._value);
    }

    connectedCallback() {
        if (!this._shell) {
            this._shell = new PickerShell(this, {
                rootClass: 'rennedex-date-selector',
                popupClass: 'rennedex-date-selector-popup',
                icon: 'bi bi-calendar3',
                onClear: () => this._pick(''),
                onOpen: () => this._calendar.showDate(this._value),
            });
            this._input = this._shell.addInput();
            this._calendar = new Calendar('rennedex-date-selector', (iso) => this._pick(iso));
            this._shell.popup.append(this._calendar.el);
            upgradeProp(this, 'value');
        }
        this._render();
    }

    disconnectedCallback() {
        if (this._shell) this._shell.disconnect();
    }

    attributeChangedCallback() {
        if (this._shell) this._render();
    }

    _render() {
        const cal = this._calendar;
        cal.min = this.getAttribute('min') || '';
        cal.max = this.getAttribute('max') || '';
        cal.firstDay = intAttr(this, 'first-day-of-week') ?? 1;
        cal.selected = this._value;
        cal.disabled = this.hasAttribute('disabled');
        cal.render();
        this._input.placeholder = this.getAttribute('placeholder') || '';
        this._input.value = this._value;
        this._shell.update(this._value);
    }

    _pick(iso) {
        if (this.hasAttribute('disabled')) return;
        this._value = iso;
        this._render();
        this._shell.setOpen(false);
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value: iso }, bubbles: false }));
    }
}
