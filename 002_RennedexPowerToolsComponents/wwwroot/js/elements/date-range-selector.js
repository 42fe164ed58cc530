// <rennedex-date-range-selector start-placeholder end-placeholder min max first-day-of-week
//                               render-style icon-css-class force-open disabled css-class>
// Two read-only fields (start – end) sharing one month-grid popup. The first click picks the start
// (end cleared), the second the end; a second click before the start swaps the two, so a range
// is always start <= end. min/max are 'yyyy-MM-dd'; days outside them are disabled.
// Property `value` {start, end} ('yyyy-MM-dd' or '') updates the display without an event.
// Event `rennedex:change` {value: {start, end}} on every click and on clear ({start:'', end:''}).

import { Calendar, PickerShell, intAttr, upgradeProp } from './calendar.js';

export default class RennedexDateRangeSelector extends HTMLElement {
    static get observedAttributes() {
        return ['start-placeholder', 'end-placeholder', 'min', 'max', 'first-day-of-week', 'render-style',
            'icon-css-class', 'force-open', 'disabled', 'css-class'];
    }

    constructor() {
        super();
        this._start = '';
        this._end = '';
        this._shell = null;
    }

    get value() { return { start: this._start, end: this._end }; }
    set value(v) {
        const part = (s) => (typeof s === 'string' ? s.slice(0, 10) : '');
        this._start = part(v && v.start);
        this._end = part(v && v.end);
        if (!this._shell) return;
        this._render();
        this._calendar.showDate(this._start);
    }

    connectedCallback() {
        if (!this._shell) {
            this._shell = new PickerShell(this, {
                rootClass: 'rennedex-daterange-selector',
                popupClass: 'rennedex-daterange-selector-popup',
                icon: 'bi bi-calendar-range',
                onClear: () => this._emit('', ''),
                onOpen: () => this._calendar.showDate(this._start),
            });
            this._startInput = this._shell.addInput();
            const dash = document.createElement('span');
            dash.className = 'rennedex-picker-separator';
            dash.textContent = '–';
            this._shell.field.insertBefore(dash, this._shell.clear);
            this._endInput = this._shell.addInput();
            this._calendar = new Calendar('rennedex-daterange-selector', (iso) => this._pick(iso));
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
        cal.rangeStart = this._start;
        cal.rangeEnd = this._end;
        cal.disabled = this.hasAttribute('disabled');
        cal.render();
        this._startInput.placeholder = this.getAttribute('start-placeholder') || '';
        this._endInput.placeholder = this.getAttribute('end-placeholder') || '';
        this._startInput.value = this._start;
        this._endInput.value = this._end;
        const text = this._start || this._end ? `${this._start} – ${this._end}` : '';
        this._shell.update(text);
    }

    _pick(iso) {
        if (!this._start || this._end) this._emit(iso, '');
        else if (iso < this._start) this._emit(iso, this._start);
        else this._emit(this._start, iso);
    }

    _emit(start, end) {
        if (this.hasAttribute('disabled')) return;
        this._start = start;
        this._end = end;
        this._render();
        // The popup stays open while the end is still to be picked.
        if (!start || end) this._shell.setOpen(false);
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value: { start, end } }, bubbles: false }));
    }
}
