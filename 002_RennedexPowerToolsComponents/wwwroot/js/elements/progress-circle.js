// <rennedex-progress-circle>: a display-only SVG ring filled clockwise to `percent`.
//
// Attributes: percent (0..1), diameter (px), stroke-width (px), color, gradient-color, track-color,
//   circle-style (flat|gradient|glow|neumorphic), show-label ("false" hides it), label (centre text),
//   help-text, help-text-position (above|below), disabled, css-class. No properties or events.

const SVG = 'http://www.w3.org/2000/svg';
const HELP_HEIGHT = 22; // room for the help text line above or below the ring
let uid = 0;

export default class RennedexProgressCircle extends HTMLElement {
    static get observedAttributes() {
        return ['percent', 'diameter', 'stroke-width', 'color', 'gradient-color', 'track-color', 'circle-style',
            'show-label', 'label', 'help-text', 'help-text-position', 'disabled', 'css-class'];
    }

    connectedCallback() {
        if (!this._svg) {
            const id = `rennedex-pc-grad-${++uid}`;
            this.innerHTML = `
<svg class="rennedex-progress-circle-svg" xmlns="${SVG}" role="progressbar" aria-valuemin="0" aria-valuemax="100">
  <defs><linearGradient id="${id}" x1="0" y1="0" x2="1" y2="1"><stop offset="0"/><stop offset="1"/></linearGradient></defs>
  <circle class="rennedex-progress-circle-track" fill="none"/>
  <circle class="rennedex-progress-circle-progress" fill="none" stroke-linecap="round"/>
  <text class="rennedex-progress-circle-label" text-anchor="middle" dominant-baseline="central"></text>
  <text class="rennedex-progress-circle-help-text" text-anchor="middle" dominant-baseline="central"></text>
</svg>`;
            this._gradId = id;
            this._svg = this.querySelector('svg');
            this._stops = this._svg.querySelectorAll('stop');
            this._track = this._svg.querySelector('.rennedex-progress-circle-track');
            this._arc = this._svg.querySelector('.rennedex-progress-circle-progress');
            this._label = this._svg.querySelector('.rennedex-progress-circle-label');
            this._help = this._svg.querySelector('.rennedex-progress-circle-help-text');
        }
        this._render();
    }

    attributeChangedCallback() {
        if (this._svg) this._render();
    }

    _num(name, fallback) {
        const n = parseFloat(this.getAttribute(name));
        return Number.isFinite(n) ? n : fallback;
    }

    _render() {
        const d = Math.max(10, this._num('diameter', 120));
        const sw = Math.min(d / 2, Math.max(1, this._num('stroke-width', 10)));
        const p = Math.min(1, Math.max(0, this._num('percent', 0)));
        const style = this.getAttribute('circle-style') || 'flat';
        const color = this.getAttribute('color') || '#0d6efd';
        const help = this.getAttribute('help-text') || '';
        const helpAbove = this.getAttribute('help-text-position') !== 'below';
        const extra = (this.getAttribute('css-class') || '').trim();

        this.className = ['rennedex-progress-circle', `rennedex-progress-circle--${style}`,
            this.hasAttribute('disabled') ? 'disabled' : '', extra].filter(Boolean).join(' ');

        // The ring sits below the help text when that is above, and the SVG grows by one line.
        const top = help && helpAbove ? HELP_HEIGHT : 0;
        const height = d + (help ? HELP_HEIGHT : 0);
        this._svg.setAttribute('width', d);
        this._svg.setAttribute('height', height);
        this._svg.setAttribute('viewBox', `0 0 ${d} ${height}`);
        this._svg.setAttribute('aria-valuenow', String(Math.round(p * 100)));

        const r = (d - sw) / 2;
        const c = 2 * Math.PI * r;
        for (const circle of [this._track, this._arc]) {
            circle.setAttribute('cx', d / 2);
            circle.setAttribute('cy', top + d / 2);
            circle.setAttribute('r', r);
            circle.setAttribute('stroke-width', sw);
        }
        this._track.setAttribute('stroke', this.getAttribute('track-color') || '#d1d5db');
        this._stops[0].setAttribute('stop-color', color);
        this._stops[1].setAttribute('stop-color', this.getAttribute('gradient-color') || color);
        this._arc.setAttribute('stroke', style === 'gradient' ? `url(#${this._gradId})` : color);
        this._arc.style.filter = style === 'glow' ? `drop-shadow(0 0 ${Math.max(2, sw / 2)}px ${color})` : '';
        // Start at 12 o'clock; an empty ring hides the round cap dot.
        this._arc.setAttribute('stroke-dasharray', `${c} ${c}`);
        this._arc.setAttribute('stroke-dashoffset', String(c * (1 - p)));
        this._arc.setAttribute('transform', `rotate(-90 ${d / 2} ${top + d / 2})`);
        this._arc.style.visibility = p > 0 ? '' : 'hidden';

        this._label.setAttribute('x', d / 2);
        this._label.setAttribute('y', top + d / 2);
        this._label.setAttribute('font-size', Math.max(10, Math.round(d * 0.2)));
        // The glow ring is meant for dark backgrounds, where the default dark label would vanish.
        this._label.style.fill = style === 'glow' ? color : '';
        this._label.textContent = this.getAttribute('show-label') === 'false' ? '' : (this.getAttribute('label') || '');

        this._help.setAttribute('x', d / 2);
        this._help.setAttribute('y', helpAbove ? HELP_HEIGHT / 2 : d + HELP_HEIGHT / 2);
        this._help.textContent = help;
    }
}
