// <rennedex-time-selector placeholder hour-step minute-step use24-hour-format min max min-hour
//                         max-hour hours-not-available render-style icon-css-class disabled css-class>
// A read-only field whose popup holds hour and minute buttons. Times outside min..max ('HH:mm'),
// hours outside min-hour..max-hour and hours in hours-not-available ("12,13") are disabled.
// use24-hour-format="false" shows 12-hour labels ('2:30 PM'); values are always 24-hour 'HH:mm'.
// Property `value` ('HH:mm' or '') updates the display without an event.
// Event `rennedex:change` {value: 'HH:mm'} when a minute is picked (or an hour that keeps the
// picked minute valid); {value: ''} when cleared.

import { TimeGrid, PickerShell, pad, intAttr, hourAllowed, timeLabel, upgradeProp } from './calendar.js';

export default class RennedexTimeSelector extends HTMLElement {
    static get observedAttributes() {
        return ['placeholder', 'hour-step', 'minute-step', 'use24-hour-format', 'min', 'max', 'min-hour',
            'max-hour', 'hours-not-available', 'render-style', 'icon-css-class', 'disabled', 'css-class'];
    }

    constructor() {
        super();
        this._value = '';
        this._shell = null;
    }

    get value() { return this._value; }
    set value(v) {
        const m = /^(\d{1,2}):(\d{2})/.exec(typeof v === 'string' ? v : '');
        this._value = m ? `${pad(m[1])}:${m[2]}` : '';
        if (!this._shell) return;
        this._grid.hour = m ? Number(m[1]) : null;
        this._grid.minute = m ? Number(m[2]) : null;
        this._render();
    }

    connectedCallback() {
        if (!this._shell) {
            this._shell = new PickerShell(this, {
                rootClass: 'rennedex-time-selector',
                popupClass: 'rennedex-time-popup',
                icon: 'bi bi-clock',
                onClear: () => this._emit(''),
            });
            this._input = this._shell.addInput();
            this._grid = new TimeGrid('rennedex-time-selector-cell', (h, m) => this._allowed(h, m),
                (kind) => this._commit(kind === 'minute'));
            this._shell.popup.append(this._grid.el);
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
        const t = `${pad(h)}:${pad(m)}`;
        const min = this.getAttribute('min') || '';
        const max = this.getAttribute('max') || '';
        return hourAllowed(this, h) && (!min || t >= min) && (!max || t <= max);
    }

    _render() {
        const grid = this._grid;
        grid.hourStep = intAttr(this, 'hour-step') || 1;
        grid.minuteStep = intAttr(this, 'minute-step') || 1;
        grid.use24 = this._use24;
        grid.disabled = this.hasAttribute('disabled');
        grid.render();
        const v = this._value;
        this._input.placeholder = this.getAttribute('placeholder') || '';
        this._input.value = v ? timeLabel(Number(v.slice(0, 2)), Number(v.slice(3, 5)), this._use24) : '';
        this._shell.update(this._input.value);
    }

    // Sends the value once hour and minute form an allowed time; a minute click also closes.
    _commit(close) {
        const { hour, minute } = this._grid;
        if (hour === null || minute === null || !this._allowed(hour, minute)) return;
        this._emit(`${pad(hour)}:${pad(minute)}`);
        if (close) this._shell.setOpen(false);
    }

    _emit(value) {
        if (this.hasAttribute('disabled')) return;
        this._value = value;
        if (!value) {
            this._grid.hour = null;
            this._grid.minute = null;
        }
        this._render();
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { value }, bubbles: false }));
    }
}
