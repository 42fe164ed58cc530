// <rennedex-loader>: the CSS loading indicator (used when the WebGL canvas path is not available).
//
// Attributes: shape (circles|pulsing-ring|bouncing-dots|dna-helix|breathing-cube),
//   animation-type (inline|full-screen|small), display-size (px), container-style (inline style,
//   carries --isa-loader-color), css-class. No properties or events.
// The animations themselves are CSS (lists-progress.css); this element only lays out the parts.
// full-screen wraps the spinner in the same .rennedex-loader-overlay as the canvas path.

// Number of .rennedex-loader-dot parts per shape.
const DOTS = { 'circles': 8, 'pulsing-ring': 2, 'bouncing-dots': 3, 'dna-helix': 12, 'breathing-cube': 1 };

export default class RennedexLoader extends HTMLElement {
    static get observedAttributes() {
        return ['shape', 'animation-type', 'display-size', 'container-style', 'css-class'];
    }

    connectedCallback() {
        this._render();
    }

    attributeChangedCallback() {
        if (this.isConnected) this._render();
    }

    _render() {
        const shape = DOTS[this.getAttribute('shape')] ? this.getAttribute('shape') : 'circles';
        const type = this.getAttribute('animation-type') || 'inline';
        const size = Math.max(20, parseFloat(this.getAttribute('display-size')) || 128);
        const extra = (this.getAttribute('css-class') || '').trim();
        this.className = ['rennedex-loader', `rennedex-loader--${type}`, extra].filter(Boolean).join(' ');
        this.setAttribute('role', 'status');
        this.setAttribute('aria-label', 'Loading');

        const container = document.createElement('div');
        container.className = 'rennedex-loader-container';
        container.style.cssText = this.getAttribute('container-style') || '';
        container.style.width = container.style.height = size + 'px';

        const spinner = document.createElement('div');
        spinner.className = `rennedex-loader-spinner rennedex-loader-${shape}`;
        for (let i = 0; i < DOTS[shape]; i++) {
            const dot = document.createElement('span');
            dot.className = 'rennedex-loader-dot';
            // --i drives each part's position and delay in CSS; the helix has two strands of six.
            dot.style.setProperty('--i', String(shape === 'dna-helix' ? i % 6 : i));
            spinner.appendChild(dot);
        }
        container.appendChild(spinner);

        if (type === 'full-screen') {
            const overlay = document.createElement('div');
            overlay.className = 'rennedex-loader-overlay';
            overlay.appendChild(container);
            this.replaceChildren(overlay);
        } else {
            this.replaceChildren(container);
        }
    }
}
