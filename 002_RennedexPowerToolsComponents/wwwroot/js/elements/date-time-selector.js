// <rennedex-date-time-selector placeholder min-date max-date min-hour max-hour hours-not-available
//     hour-step minute-step use24-hour-format first-day-of-week render-style icon-css-class
//     force-open disabled css-class>
// A read-only field whose popup holds a month grid beside hour and minute buttons. min-date and
// max-date are 'yyyy-MM-ddTHH:mm' (a max at 00:00 keeps its whole day); hours outside
// min-hour..max-hour or in hours-not-available ("12,13") are disabled. use24-hour-format="false"
// shows 12-hour labels; values are always 24-hour.
// Property `value` ('yyyy-MM-ddTHH:mm' or '') updates the display without an event.
// Event `rennedex:change` {value: 'yyyy-MM-ddTHH:mm'} once day, hour and minute are picked (and on
// each later pick that keeps a valid time); {value: ''} when cleared.

import { Calendar, TimeGrid, PickerShell, pad, intAttr, hourAllowed, timeLabel, upgradeProp } from './calendar.js';

export default class RennedexDateTimeSelector extends HTMLElement {
    static get observedAttributes() {
        return ['placeholder', 'min-date', 'max-date', 'min-hour', 'max-hour', 'hours-not-available',
            'hour-step', 'minute-step', 'use24-hour-format', 'first-day-of-week', 'render-style',
            'icon-css-class', 'force-open', 'disabled', 'css-class'];
    }

    constructor() {
        super();
        this._value = '';
        this._day = '';
        this._shell = null;
    }

    get value() { return this._value; }
    set value(v) {
        const m = /^(\d{4}-\d{2}-\d{2})T(\d{2}):(\d{2})/.exec(typeof v === 'string' ? v : '');
        this._value = m ? m[0] : '';
        this._day = m ? m[1] : '';
        if (!this._shell) return;
        this._grid.hour = m ? Number(m[2]) : null;
        this._grid.minute = m ? Number(m[3]) : null;
        this._render();
        this._calendar.showDate(this._day);
    }

    connectedCallback() {
        if (!this._shell) {
            this._shell = new PickerShell(this, {
                rootClass: 'rennedex-datetime-selector',
                popupClass: 'rennedex-datetime-selector-popup',
                icon: 'bi bi-calendar-event',
                onClear: () => this._emit(''),
                onOpen: () => this._calendar.showDate(this._day),
            });
            this._input = this._shell.addInput();
            this._calendar = new Calendar('rennedex-datetime-selector', (iso) => this._pickDay(iso));
            this._grid = new TimeGrid('rennedex-datetime-selector-cell', (h, m) => this._allowed(h, m),
                (kind) => this._commit(kind === 'minute'));
            this._shell.popup.append(this._calendar.el, this._grid.el);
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

    get _use24() { return this.getAttribute('use24-hour-format') !== 'false'; }

    _allowed(h, m) {
        if (!hourAllowed(this, h)) return false;
        if (!this._day) return true;
        const t = `${this._day}T${pad(h)}:${pad(m)}`;
        const min = this.getAttribute('min-date') || '';
        let max = this.getAttribute('max-date') || '';
        // A max at midnight means "up to that day", so its whole day stays pickable.
        if (max.endsWith('T00:00')) max = `${max.slice(0, 10)}T23:59`;
        return (!min || t >= min) && (!max || t <= max);
    }

    _render() {
        const cal = this._calendar;
        const grid = this._grid;
        const dis = this.hasAttribute('disabled');
        cal.min = (this.getAttribute('min-date') || '').slice(0, 10);
        cal.max = (this.getAttribute('max-date') || '').slice(0, 10);
        cal.firstDay = intAttr(this, 'first-day-of-week') ?? 1;
        cal.selected = this._day;
        cal.disabled = dis;
        cal.render();
        grid.hourStep = intAttr(this, 'hour-step') || 1;
        grid.minuteStep = intAttr(this, 'minute-step') || 1;
        grid.use24 = this._use24;
        grid.disabled = dis;
        grid.render();
        const v = this._value;
        this._input.placeholder = this.getAttribute('placeholder') || '';
        this._input.value = v ? `${v.slice(0, 10)} ${timeLabel(Number(v.slice(11, 13)), Number(v.slice(14, 16)), this._use24)}` : '';
        this._shell.update(this._input.value);
    }

    _pickDay(iso) {
        this._day = iso;
        const grid = this._grid;
        if (grid.hour !== null && grid.minute !== null && !this._allowed(grid.hour, grid.minute)) grid.minute = null;
        this._render();
        this._commit(false);
    }

    // Sends the value once day, hour and minute form an allowed time; a minute click also closes.
    _commit(close) {
        const { hour, minute } = this._grid;
        if (!this._day || hour === null || minute === null || !this._allowed(hour, minute)) return;
        this._emit(`${this._day}T${pad(hour)}:${pad(minute)}`);
        if (close) this._shell.setOpen(false);
    }

    _emit(value) {
        if (this.hasAttribute('disabled')) return;
        this._value = value;
        if (!value) {
            this._day = '';
            this._grid.hour = null;
            this._grid.minute = null;
        }
        this._render();
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value }, bubbles: false }));
    }
}
