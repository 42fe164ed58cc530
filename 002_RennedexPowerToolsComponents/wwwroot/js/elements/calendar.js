// calendar.js: shared helpers of the date and time elements (a module, not an element).
//
// Calendar     a month grid: previous/next month, first day of week, min/max ('yyyy-MM-dd'; days
//              outside are disabled buttons), a selected day and a start/end range highlight.
// TimeGrid     hour and minute buttons; the owner decides which (hour, minute) pairs are allowed.
// PickerShell  the field (input(s), clear and toggle buttons) with its popup, handling the
//              render-style, force-open, disabled, icon-css-class and css-class attributes.
// Dates travel as 'yyyy-MM-dd' strings; equal-length ISO strings compare correctly as text.

export const pad = (n) => String(n).padStart(2, '0');

/** Date → 'yyyy-MM-dd' in local time. */
export const toIsoDate = (d) => `${d.getFullYear()}-${pad(d.getMonth() + 1)}-${pad(d.getDate())}`;

/** Integer attribute, or null when absent or not a number. */
export function intAttr(el, name) {
    const n = parseInt(el.getAttribute(name), 10);
    return Number.isFinite(n) ? n : null;
}

/** Whether hour h passes the element's min-hour, max-hour and hours-not-available ("12,13"). */
export function hourAllowed(el, h) {
    const lo = intAttr(el, 'min-hour');
    const hi = intAttr(el, 'max-hour');
    const off = (el.getAttribute('hours-not-available') || '').split(',').map((s) => parseInt(s, 10));
    return (lo === null || h >= lo) && (hi === null || h <= hi) && !off.includes(h);
}

/** 'HH:mm' shown as is, or as '2:30 PM' when use24 is false. */
export const timeLabel = (h, m, use24) =>
    use24 ? `${pad(h)}:${pad(m)}` : `${h % 12 || 12}:${pad(m)} ${h < 12 ? 'AM' : 'PM'}`;

/** A property set before the element was upgraded shadows its accessor; re-apply it. */
export function upgradeProp(el, name) {
    if (!Object.prototype.hasOwnProperty.call(el, name)) return;
    const value = el[name];
    delete el[name];
    el[name] = value;
}

export class Calendar {
    // prefix names the day buttons for the theme, e.g. 'rennedex-date-selector' → '…-day'.
    constructor(prefix, onPick) {
        this.prefix = prefix;
        this.min = '';
        this.max = '';
        this.firstDay = 1;
        this.selected = '';
        this.rangeStart = '';
        this.rangeEnd = '';
        this.disabled = false;
        this.year = new Date().getFullYear();
        this.month = new Date().getMonth();
        this.el = document.createElement('div');
        this.el.className = 'rennedex-calendar';
        this.el.innerHTML = `<div class="rennedex-calendar-header">
<button type="button" class="rennedex-calendar-nav" data-step="-1" aria-label="Previous month">&lsaquo;</button>
<span class="rennedex-calendar-title"></span>
<button type="button" class="rennedex-calendar-nav" data-step="1" aria-label="Next month">&rsaquo;</button>
</div><div class="rennedex-calendar-grid"></div>`;
        this.title = this.el.querySelector('.rennedex-calendar-title');
        this.grid = this.el.querySelector('.rennedex-calendar-grid');
        this.el.addEventListener('click', (e) => {
            const btn = e.target.closest('button');
            if (!btn || btn.disabled) return;
            if (btn.dataset.step) this.showMonth(this.year, this.month + Number(btn.dataset.step));
            else if (btn.dataset.date && !this.disabled) onPick(btn.dataset.date);
        });
    }

    /** Shows the month of an ISO date (today when empty), kept within min/max. */
    showDate(iso) {
        let d = iso || toIsoDate(new Date());
        if (this.min && d < this.min) d = this.min;
        if (this.max && d > this.max) d = this.max;
        this.showMonth(Number(d.slice(0, 4)), Number(d.slice(5, 7)) - 1);
    }

    showMonth(year, month) {
        const first = new Date(year, month, 1);
        this.year = first.getFullYear();
        this.month = first.getMonth();
        this.render();
    }

    render() {
        const locale = document.documentElement.lang || undefined;
        const first = new Date(this.year, this.month, 1);
        const ym = toIsoDate(first).slice(0, 7);
        this.title.textContent = first.toLocaleDateString(locale, { month: 'long', year: 'numeric' });

        const today = toIsoDate(new Date());
        const cells = [];
        for (let i = 0; i < 7; i++) {
            // 1 January 2023 was a Sunday (day 0).
            const day = new Date(2023, 0, 1 + ((this.firstDay + i) % 7));
            cells.push(`<span class="rennedex-calendar-weekday">${day.toLocaleDateString(locale, { weekday: 'short' })}</span>`);
        }
        const lead = (first.getDay() - this.firstDay + 7) % 7;
        for (let i = 0; i < lead; i++) cells.push('<span></span>');
        const count = new Date(this.year, this.month + 1, 0).getDate();
        const { rangeStart: rs, rangeEnd: re } = this;
        for (let d = 1; d <= count; d++) {
            const iso = `${ym}-${pad(d)}`;
            const off = (this.min && iso < this.min) || (this.max && iso > this.max);
            const cls = [`${this.prefix}-day`, 'rennedex-calendar-day'];
            if (iso === today) cls.push('today');
            if (off) cls.push('disabled');
            if (iso === this.selected) cls.push('selected');
            if (rs && iso === rs) cls.push('range-start');
            if (re && iso === re) cls.push('range-end');
            if (rs && re && iso > rs && iso < re) cls.push('in-range');
            const dis = off || this.disabled ? ' disabled' : '';
            cells.push(`<button type="button" class="${cls.join(' ')}" data-date="${iso}"${dis}>${d}</button>`);
        }
        this.grid.innerHTML = cells.join('');
    }
}

export class TimeGrid {
    // cellClass names the buttons for the theme; allowed(h, m) says whether a time may be picked;
    // onPick(kind) runs after 'hour' or 'minute' was clicked (this.hour / this.minute are set).
    constructor(cellClass, allowed, onPick) {
        this.cellClass = cellClass;
        this.allowed = allowed;
        this.hour = null;
        this.minute = null;
        this.hourStep = 1;
        this.minuteStep = 1;
        this.use24 = true;
        this.disabled = false;
        this.el = document.createElement('div');
        this.el.className = 'rennedex-time-grid';
        this.el.innerHTML = '<div class="rennedex-time-hours"></div><div class="rennedex-time-minutes"></div>';
        [this.hours, this.minutes] = this.el.children;
        this.el.addEventListener('click', (e) => {
            const btn = e.target.closest('button');
            if (!btn || btn.disabled || this.disabled) return;
            const n = Number(btn.dataset.n);
            if (btn.dataset.kind === 'hour') {
                this.hour = n;
                if (this.minute !== null && !this.allowed(n, this.minute)) this.minute = null;
            } else {
                this.minute = n;
            }
            this.render();
            onPick(btn.dataset.kind);
        });
    }

    _steps(step, limit) {
        const list = [];
        for (let i = 0; i < limit; i += Math.max(1, step)) list.push(i);
        return list;
    }

    _button(kind, n, label, ok, selected) {
        const cls = `${this.cellClass} rennedex-time-cell${selected ? ' selected' : ''}${ok ? '' : ' disabled'}`;
        return `<button type="button" class="${cls}" data-kind="${kind}" data-n="${n}"${ok && !this.disabled ? '' : ' disabled'}>${label}</button>`;
    }

    render() {
        const mins = this._steps(this.minuteStep, 60);
        this.hours.innerHTML = this._steps(this.hourStep, 24).map((h) => this._button('hour', h,
            this.use24 ? pad(h) : `${h % 12 || 12} ${h < 12 ? 'AM' : 'PM'}`,
            mins.some((m) => this.allowed(h, m)), h === this.hour)).join('');
        this.minutes.innerHTML = mins.map((m) => this._button('minute', m, `:${pad(m)}`,
            this.hour !== null && this.allowed(this.hour, m), m === this.minute)).join('');
    }
}

export class PickerShell {
    // opts: rootClass (the field), popupClass, icon (default toggle icon classes), onClear, onOpen.
    constructor(host, opts) {
        this.host = host;
        this.opts = opts;
        this.isOpen = false;
        this.addedClasses = [];
        this.field = document.createElement('div');
        this.field.className = `${opts.rootClass} rennedex-picker-field`;
        this.field.innerHTML = '<button type="button" class="rennedex-picker-clear" aria-label="Clear">&times;</button>'
            + '<button type="button" class="rennedex-picker-toggle" aria-label="Open"><i aria-hidden="true"></i></button>';
        [this.clear, this.toggle] = this.field.children;
        this.popup = document.createElement('div');
        this.popup.className = `${opts.popupClass} rennedex-picker-popup`;
        this.popup.hidden = true;
        host.append(this.field, this.popup);
        this.field.addEventListener('click', (e) => {
            if (e.target.closest('.rennedex-picker-clear')) opts.onClear();
            else this.setOpen(!this.isOpen);
        });
        this._onDocDown = (e) => { if (!host.contains(e.target)) this.setOpen(false); };
    }

    addInput() {
        const input = document.createElement('input');
        input.type = 'text';
        input.readOnly = true;
        input.className = 'rennedex-picker-input';
        this.field.insertBefore(input, this.clear);
        return input;
    }

    get disabled() { return this.host.hasAttribute('disabled'); }

    setOpen(open) {
        const forced = this.host.hasAttribute('force-open');
        const wasOpen = this.isOpen;
        this.isOpen = forced || (open && !this.disabled);
        this.popup.hidden = !this.isOpen;
        if (this.isOpen && !wasOpen && this.opts.onOpen) this.opts.onOpen();
        // The outside-click listener is only needed while a closable popup is open.
        if (this.isOpen && !forced) document.addEventListener('pointerdown', this._onDocDown);
        else document.removeEventListener('pointerdown', this._onDocDown);
    }

    /** Applies the host attributes; text is the displayed value ('' when there is none). */
    update(text) {
        const h = this.host;
        const dis = this.disabled;
        h.classList.toggle('rennedex-picker-collapsed', h.getAttribute('render-style') === 'collapsed');
        h.classList.toggle('rennedex-picker-forced', h.hasAttribute('force-open'));
        h.classList.toggle('rennedex-picker-disabled', dis);
        for (const input of this.field.querySelectorAll('input')) input.disabled = dis;
        this.toggle.disabled = dis;
        this.toggle.title = text;
        this.toggle.firstChild.className = h.getAttribute('icon-css-class') || this.opts.icon;
        this.clear.hidden = !text || dis;
        // css-class goes onto the host; only the classes added here are ever removed.
        const classes = (h.getAttribute('css-class') || '').split(/\s+/).filter(Boolean);
        h.classList.remove(...this.addedClasses);
        h.classList.add(...classes);
        this.addedClasses = classes;
        this.setOpen(this.isOpen);
    }

    disconnect() {
        document.removeEventListener('pointerdown', this._onDocDown);
    }
}
