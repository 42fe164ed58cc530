// <rennedex-progress-bar>: a display-only bar, a track with a fill at `percent`.
//
// Attributes: percent (0..100), fill-style (inline style for the fill: width or height, colour,
//   --isa-stripe-color), fill-color-style, indeterminate, striped, animated,
//   orientation (horizontal|vertical), size (small|medium|large), show-label ("false" hides it),
//   label-position (above|inside), label, label-text (the formatted value, e.g. "40%"),
//   disabled, css-class. No properties or events.
// Renders the same classes as the C# canvas path: rennedex-progressbar, -label-container, -label,
// -label-value, -track, -fill, -inside-label.

export default class RennedexProgressBar extends HTMLElement {
    static get observedAttributes() {
        return ['percent', 'fill-style', 'fill-color-style', 'indeterminate', 'striped', 'animated',
            'orientation', 'size', 'show-label', 'label-position', 'label', 'label-text', 'disabled', 'css-class'];
    }

    connectedCallback() {
        if (!this._track) {
            this.innerHTML = `
<div class="rennedex-progressbar-label-container">
  <span class="rennedex-progressbar-label"></span>
  <span class="rennedex-progressbar-label-value"></span>
</div>
<div class="rennedex-progressbar-track" role="progressbar" aria-valuemin="0" aria-valuemax="100">
  <div class="rennedex-progressbar-fill"><span class="rennedex-progressbar-inside-label"></span></div>
</div>`;
            this._labels = this.querySelector('.rennedex-progressbar-label-container');
            this._label = this.querySelector('.rennedex-progressbar-label');
            this._labelValue = this.querySelector('.rennedex-progressbar-label-value');
            this._track = this.querySelector('.rennedex-progressbar-track');
            this._fill = this.querySelector('.rennedex-progressbar-fill');
            this._inside = this.querySelector('.rennedex-progressbar-inside-label');
        }
        this._render();
    }

    attributeChangedCallback() {
        if (this._track) this._render();
    }

    _render() {
        const size = 'rennedex-progressbar-' + ({ small: 'sm', large: 'lg' }[this.getAttribute('size')] || 'md');
        const vertical = this.getAttribute('orientation') === 'vertical';
        const indeterminate = this.hasAttribute('indeterminate');
        const showLabel = this.getAttribute('show-label') !== 'false';
        const inside = this.getAttribute('label-position') === 'inside';
        const label = this.getAttribute('label') || '';
        const text = this.getAttribute('label-text') || '';
        const extra = (this.getAttribute('css-class') || '').trim();

        this.className = ['rennedex-progressbar', size, vertical ? 'rennedex-progressbar-vertical' : '',
            this.hasAttribute('disabled') ? 'disabled' : '', extra].filter(Boolean).join(' ');
        this._track.className = ['rennedex-progressbar-track', size,
            this.hasAttribute('striped') ? 'striped' : '', this.hasAttribute('animated') ? 'animated' : '',
            indeterminate ? 'indeterminate' : ''].filter(Boolean).join(' ');
        this._fill.className = 'rennedex-progressbar-fill ' + size;

        // Indeterminate: the CSS animation owns the fill's size, so only the colour is applied.
        this._fill.style.cssText = (indeterminate ? this.getAttribute('fill-color-style') : this.getAttribute('fill-style')) || '';

        this._labels.hidden = !showLabel;
        this._labels.className = 'rennedex-progressbar-label-container ' + size;
        this._label.textContent = label;
        this._labelValue.textContent = inside || indeterminate ? '' : text;
        this._inside.hidden = !(showLabel && inside && !indeterminate);
        this._inside.className = 'rennedex-progressbar-inside-label ' + size;
        this._inside.textContent = text;

        if (label) this._track.setAttribute('aria-label', label);
        else this._track.removeAttribute('aria-label');
        if (indeterminate) {
            this._track.removeAttribute('aria-valuenow');
        } else {
            const percent = parseFloat(this.getAttribute('percent'));
            this._track.setAttribute('aria-valuenow', String(Number.isFinite(percent) ? Math.round(percent) : 0));
        }
    }
}
