// <rennedex-chart type="bar">: a 2D canvas bar chart (plain or low-to-high range bars).
//
// Attributes: type ("bar"), plus id/class/style/role/aria-label set by the C#. The C# renders the
//   children: <canvas class="rennedex-chart-canvas">, a hidden a11y table and sometimes a hidden
//   child-content div; they are kept and the chart is drawn on that canvas.
// Property: spec (RennedexChartRenderSpec, camelCase): scales, elements, tooltips (HTML by id),
//   payload {labels, values, low, high, rangeBar}, palette, titles, axes, labels, colours, fonts,
//   guideLineStyle, showItemBorder, tooltipMode (Hover|Click|None), animate. 3D fields are ignored.
// Events (bubbles:false): rennedex:element-hover {elementId, seriesName, label, value} once per bar
//   entered, rennedex:hover-end {} when the pointer leaves all bars, rennedex:element-click (same detail).

import { upgradeProp } from './calendar.js';

const DEFAULT_COLORS = ['#0d6efd', '#fd7e14', '#198754', '#dc3545', '#6f42c1', '#20c997', '#ffc107', '#d63384'];
const DASHES = { Solid: [], Dashed: [6, 4], Dotted: [1, 3] };
const ANIMATION_MS = 450;

// A subset of .NET numeric formats (invariant culture): G[n], N[n], F[n], P[n], D[n] and custom
// patterns such as "0", "0.0", "#,##0.00", "0%" with literal text around them.
export function formatNumber(v, fmt) {
    fmt = fmt || 'G';
    const fixed = (x, min, max, group) => x.toLocaleString('en-US', {
        minimumFractionDigits: min, maximumFractionDigits: max, useGrouping: group });
    const std = /^([GgNnFfPpDd])(\d{0,2})$/.exec(fmt);
    if (std) {
        const p = std[2] === '' ? null : +std[2];
        switch (std[1].toUpperCase()) {
            case 'N': return fixed(v, p ?? 2, p ?? 2, true);
            case 'F': return fixed(v, p ?? 2, p ?? 2, false);
            case 'P': return fixed(v * 100, p ?? 2, p ?? 2, true) + ' %';
            case 'D': return (v < 0 ? '-' : '') + String(Math.round(Math.abs(v))).padStart(p ?? 0, '0');
            default: return String(p ? +v.toPrecision(p) : v);
        }
    }
    const m = /[#0][#0,]*(\.[#0]*)?|\.[#0]+/.exec(fmt);
    if (!m) return fmt.replace(/["']/g, '');
    const frac = (m[1] ?? (m[0].startsWith('.') ? m[0] : '')).slice(1);
    const x = fmt.includes('%') ? v * 100 : v;
    const body = fixed(x, (frac.match(/0/g) || []).length, frac.length, m[0].split('.')[0].includes(','));
    return (fmt.slice(0, m.index) + body + fmt.slice(m.index + m[0].length)).replace(/["']/g, '');
}

export default class RennedexChart extends HTMLElement {
    constructor() {
        super();
        this._spec = null;
        this._bars = [];      // hit rectangles in CSS px: {x, y, w, h, index}
        this._hover = -1;
        this._progress = 1;   // grow-in animation, 0..1
        this._frame = 0;
        this._dataKey = '';
        this._observer = null;
    }

    get spec() { return this._spec; }
    set spec(value) {
        this._spec = value || null;
        const key = JSON.stringify(this._spec?.payload ?? null);
        const changed = key !== this._dataKey;
        this._dataKey = key;
        // A re-render that keeps the data (e.g. after a click handler) keeps an open tooltip.
        const tip = this._tooltip;
        if (changed) this._hideTooltip();
        else if (tip && !tip.hidden) tip.innerHTML = this._spec?.tooltips?.[this._spec.elements?.[tip._index]?.id] ?? '';
        const reduced = window.matchMedia?.('(prefers-reduced-motion: reduce)').matches;
        if (changed && this._spec?.animate && !reduced && this.isConnected) this._startAnimation();
        else this._draw();
    }

    connectedCallback() {
        upgradeProp(this, 'spec');
        if (!this._tooltip) {
            this._titleProbe = document.createElement('span');
            this._titleProbe.className = 'rennedex-chart-title';
            this._titleProbe.hidden = true; // only read for its themed colour
            this._tooltip = document.createElement('div');
            this._tooltip.className = 'rennedex-chart-tooltip';
            this._tooltip.hidden = true;
            this.append(this._titleProbe, this._tooltip);
            this.addEventListener('pointermove', (e) => this._onMove(e));
            this.addEventListener('pointerleave', () => this._setHover(-1));
            this.addEventListener('click', (e) => this._onClick(e));
        }
        if (typeof ResizeObserver === 'function') {
            this._observer = new ResizeObserver(() => {
                this._hideTooltip(); // its position belongs to the old layout
                this._draw();
            });
            this._observer.observe(this);
        }
        this._draw();
    }

    disconnectedCallback() {
        if (this._observer) this._observer.disconnect();
        this._observer = null;
        if (this._frame) cancelAnimationFrame(this._frame);
        this._frame = 0;
        this._progress = 1;
    }

    _startAnimation() {
        if (this._frame) cancelAnimationFrame(this._frame);
        const start = performance.now();
        const step = (now) => {
            const t = Math.min(1, (now - start) / ANIMATION_MS);
            this._progress = 1 - Math.pow(1 - t, 3); // ease-out
            this._frame = t < 1 ? requestAnimationFrame(step) : 0;
            this._draw();
        };
        this._progress = 0;
        this._frame = requestAnimationFrame(step);
    }

    _css(name, fallback) {
        return getComputedStyle(this).getPropertyValue(name).trim() || fallback;
    }

    _draw() {
        const canvas = this.querySelector(':scope > canvas.rennedex-chart-canvas');
        const s = this._spec;
        this._bars = [];
        if (!canvas || !this.isConnected) return;
        const w = canvas.clientWidth, h = canvas.clientHeight;
        const dpr = window.devicePixelRatio || 1;
        if (canvas.width !== Math.round(w * dpr)) canvas.width = Math.round(w * dpr);
        if (canvas.height !== Math.round(h * dpr)) canvas.height = Math.round(h * dpr);
        const ctx = canvas.getContext('2d');
        ctx.setTransform(dpr, 0, 0, dpr, 0, 0);
        ctx.clearRect(0, 0, w, h);
        if (!s || w < 20 || h < 20) return;

        const style = getComputedStyle(this);
        const family = style.fontFamily || 'sans-serif';
        const textColor = style.color || '#212529';
        const font = (size, bold) => `${bold ? '600 ' : ''}${size}px ${family}`;
        const payload = s.payload || {};
        const elements = s.elements || [];
        const n = elements.length;
        const labels = payload.labels || elements.map((e) => e.label);
        const range = !!payload.rangeBar;
        const yScale = s.yScale || { domainMin: 0, domainMax: 1, ticks: [], tickLabels: [] };
        const dMin = yScale.domainMin, dMax = yScale.domainMax > dMin ? yScale.domainMax : dMin + 1;
        const tickSize = s.tickLabelFontSize || 11, axisSize = s.axisLabelFontSize || 12;
        const titleSize = s.titleFontSize || 14, dataSize = s.dataLabelFontSize || 11;
        const showTitle = s.showTitle && s.title;
        const showYLabel = s.showYAxisLabel && s.yAxisLabel, showXLabel = s.showXAxisLabel && s.xAxisLabel;

        // Plot area: room for the title, the y tick labels and the axis labels.
        ctx.font = font(tickSize);
        const tickW = s.showYAxisTicks
            ? Math.max(0, ...(yScale.tickLabels || []).map((t) => ctx.measureText(t).width)) + 6 : 0;
        const left = 8 + (showYLabel ? axisSize * 1.6 : 0) + tickW;
        const right = w - 10;
        const top = 8 + (showTitle ? titleSize * 1.8 : 0) + (s.showDataLabels ? dataSize * 0.6 : 4);
        const bottom = h - 6 - (s.showXAxisTicks ? tickSize + 8 : 0) - (showXLabel ? axisSize * 1.6 : 0);
        if (right - left < 10 || bottom - top < 10) return;
        const y = (v) => bottom - (Math.min(dMax, Math.max(dMin, v)) - dMin) / (dMax - dMin) * (bottom - top);

        const axisColor = s.axisLineColor || this._css('--isa-color-text-muted', '#6c757d');
        const gridColor = this._css('--isa-color-border', '#dee2e6');
        const labelColor = s.axisLabelColor || textColor;

        // Grid lines and y tick labels.
        ctx.textBaseline = 'middle';
        ctx.textAlign = 'right';
        (yScale.ticks || []).forEach((t, i) => {
            const ty = Math.round(y(t)) + 0.5;
            if (s.guideLineStyle !== 'None') {
                ctx.strokeStyle = gridColor;
                ctx.lineWidth = 1;
                ctx.setLineDash(DASHES[s.guideLineStyle] || []);
                ctx.beginPath();
                ctx.moveTo(left, ty);
                ctx.lineTo(right, ty);
                ctx.stroke();
                ctx.setLineDash([]);
            }
            if (s.showYAxisTicks) {
                ctx.fillStyle = labelColor;
                ctx.font = font(tickSize);
                ctx.fillText(yScale.tickLabels?.[i] ?? String(t), left - 6, ty);
            }
        });

        // Bars, each in the palette colour of its index.
        const colors = (s.palette?.colors || []).map((c) => c.hex).filter(Boolean);
        const palette = colors.length ? colors : DEFAULT_COLORS;
        const band = (right - left) / Math.max(1, n);
        const barW = Math.max(1, band * 0.7);
        const p = this._progress;
        ctx.textAlign = 'center';
        for (let i = 0; i < n; i++) {
            const low = range ? payload.low?.[i] ?? 0 : 0;
            const high = range ? payload.high?.[i] ?? 0 : payload.values?.[i] ?? elements[i].value;
            const base = range ? (low + high) / 2 : 0;
            const y1 = y(base + (low - base) * p), y2 = y(base + (high - base) * p);
            const x = left + band * i + (band - barW) / 2;
            const top1 = Math.min(y1, y2), hh = Math.abs(y1 - y2);
            ctx.fillStyle = palette[i % palette.length];
            ctx.fillRect(x, top1, barW, hh);
            if (s.showItemBorder) {
                ctx.strokeStyle = s.itemBorderColor || '#ffffff';
                ctx.lineWidth = 1;
                ctx.strokeRect(x + 0.5, top1 + 0.5, barW - 1, Math.max(0, hh - 1));
            }
            this._bars.push({ x, y: Math.min(top1, top1 + hh / 2 - 3), w: barW, h: Math.max(hh, 6), index: i });

            if (s.showDataLabels && p === 1) {
                const text = range
                    ? `${formatNumber(low, s.dataLabelFormat)} – ${formatNumber(high, s.dataLabelFormat)}`
                    : formatNumber(high, s.dataLabelFormat);
                const above = high >= 0 || range;
                ctx.fillStyle = s.dataLabelColor || textColor;
                ctx.font = font(dataSize);
                ctx.textBaseline = above ? 'bottom' : 'top';
                ctx.fillText(text, x + barW / 2, above ? top1 - 3 : top1 + hh + 3);
            }
            if (s.showXAxisTicks) {
                ctx.fillStyle = labelColor;
                ctx.font = font(tickSize);
                ctx.textBaseline = 'top';
                ctx.fillText(String(labels[i] ?? ''), left + band * (i + 0.5), bottom + 6, band);
            }
        }

        // Axes: the y axis, the bottom axis and the zero line when the domain crosses zero.
        if (s.showAxes) {
            ctx.strokeStyle = axisColor;
            ctx.lineWidth = s.axisLineThickness || 1;
            const off = ctx.lineWidth % 2 ? 0.5 : 0;
            ctx.beginPath();
            ctx.moveTo(Math.round(left) + off, top);
            ctx.lineTo(Math.round(left) + off, Math.round(bottom) + off);
            ctx.lineTo(right, Math.round(bottom) + off);
            if (dMin < 0 && dMax > 0) {
                ctx.moveTo(left, Math.round(y(0)) + off);
                ctx.lineTo(right, Math.round(y(0)) + off);
            }
            ctx.stroke();
        }

        // Title and axis labels.
        ctx.textBaseline = 'middle';
        ctx.textAlign = 'center';
        if (showTitle) {
            ctx.fillStyle = s.titleColor || getComputedStyle(this._titleProbe).color || textColor;
            ctx.font = font(titleSize, true);
            ctx.fillText(s.title, (left + right) / 2, 8 + titleSize * 0.8, w - 16);
        }
        ctx.fillStyle = labelColor;
        ctx.font = font(axisSize);
        if (showXLabel) ctx.fillText(s.xAxisLabel, (left + right) / 2, h - 6 - axisSize * 0.7);
        if (showYLabel) {
            ctx.save();
            ctx.translate(8 + axisSize * 0.7, (top + bottom) / 2);
            ctx.rotate(-Math.PI / 2);
            ctx.fillText(s.yAxisLabel, 0, 0);
            ctx.restore();
        }
    }

    _barAt(e) {
        const canvas = this.querySelector(':scope > canvas.rennedex-chart-canvas');
        if (!canvas) return -1;
        const r = canvas.getBoundingClientRect();
        const px = e.clientX - r.left, py = e.clientY - r.top;
        const bar = this._bars.find((b) => px >= b.x && px <= b.x + b.w && py >= b.y && py <= b.y + b.h);
        return bar ? bar.index : -1;
    }

    _detail(index) {
        const el = this._spec.elements[index];
        return { elementId: el.id, seriesName: el.seriesName, label: el.label, value: el.value };
    }

    _onMove(e) {
        const index = this._barAt(e);
        this._setHover(index);
        if (index >= 0 && this._spec?.tooltipMode === 'Hover') this._showTooltip(index, e);
    }

    _setHover(index) {
        if (index === this._hover) return;
        this._hover = index;
        this.style.cursor = index >= 0 ? 'pointer' : '';
        if (index >= 0) {
            this.dispatchEvent(new CustomEvent('rennedex:element-hover', { detail: this._detail(index), bubbles: false }));
        } else {
            if (this._spec?.tooltipMode !== 'Click') this._hideTooltip();
            this.dispatchEvent(new CustomEvent('rennedex:hover-end', { detail: {}, bubbles: false }));
        }
    }

    _onClick(e) {
        const index = this._barAt(e);
        if (index < 0) {
            this._hideTooltip();
            return;
        }
        if (this._spec?.tooltipMode === 'Click') this._showTooltip(index, e);
        this.dispatchEvent(new CustomEvent('rennedex:element-click', { detail: this._detail(index), bubbles: false }));
    }

    _showTooltip(index, e) {
        const html = this._spec?.tooltips?.[this._spec.elements[index].id];
        if (!html) return this._hideTooltip();
        const tip = this._tooltip;
        if (tip.hidden || tip._index !== index) tip.innerHTML = html; // server-rendered HTML
        tip._index = index;
        tip.hidden = false;
        const r = this.getBoundingClientRect();
        const x = e.clientX - r.left + 12, yPos = e.clientY - r.top + 12;
        tip.style.left = `${Math.max(0, Math.min(x, r.width - tip.offsetWidth - 2))}px`;
        tip.style.top = `${yPos + tip.offsetHeight > r.height ? Math.max(0, yPos - tip.offsetHeight - 24) : yPos}px`;
    }

    _hideTooltip() {
        if (this._tooltip) this._tooltip.hidden = true;
    }
}
