// rennedexCoreBridge.js: shared bridge between Blazor components and the <rennedex-*> custom elements.
//
// Components import this module, call ensureCore() once, then talk to their element through
// listen/dispose (events), setProps (properties) and call (methods). Each custom element lives
// in the `elements` table below; ensureCore defines whichever are not defined yet. The elements
// of the input and display controls each have a module of their own under elements/.

import RennedexCheckbox from './elements/checkbox.js';
import RennedexSwitch from './elements/switch.js';
import RennedexChip from './elements/chip.js';
import RennedexRating from './elements/rating.js';
import RennedexIcon from './elements/icon.js';
import RennedexColorSelector from './elements/color-selector.js';
import RennedexSlider from './elements/slider.js';
import RennedexNumericInput from './elements/numeric-input.js';
import RennedexTextInput from './elements/text-input.js';
import RennedexDateSelector from './elements/date-selector.js';
import RennedexDateRangeSelector from './elements/date-range-selector.js';
import RennedexDateTimeSelector from './elements/date-time-selector.js';
import RennedexTimeSelector from './elements/time-selector.js';
import RennedexDropdown from './elements/dropdown.js';
import RennedexMultiSelect from './elements/multi-select.js';
import RennedexProgressBar from './elements/progress-bar.js';
import RennedexProgressCircle from './elements/progress-circle.js';
import RennedexLoader from './elements/loader.js';
import RennedexChart from './elements/chart.js';
import RennedexAnimationEffect from './elements/animation-effect.js';
import RennedexBackground from './elements/background.js';
import RennedexLightningEffect from './elements/lightning-effect.js';
import RennedexTextArea from './elements/text-area.js';
import RennedexTab from './elements/tab.js';
import RennedexImageAnalysis from './elements/image-analysis.js';

// ---------------------------------------------------------------------------------------------
// <rennedex-responsive-layout tablet-breakpoint mobile-breakpoint override>
// A plain block wrapper around Blazor-rendered children. It reports the viewport width through
// `rennedex:resize` {width}; the .NET side does the desktop/tablet/mobile classification.
// ---------------------------------------------------------------------------------------------
class RennedexResponsiveLayout extends HTMLElement {
    constructor() {
        super();
        this._lastWidth = window.innerWidth;
        this._frame = 0;
        this._observer = null;
        this._schedule = () => {
            if (this._frame) return;
            this._frame = requestAnimationFrame(() => {
                this._frame = 0;
                this._report();
            });
        };
    }

    connectedCallback() {
        if (!this.style.display) this.style.display = 'block';
        this._lastWidth = window.innerWidth;
        window.addEventListener('resize', this._schedule);
        if (typeof ResizeObserver === 'function') {
            this._observer = new ResizeObserver(this._schedule);
            this._observer.observe(document.documentElement);
        }
    }

    disconnectedCallback() {
        window.removeEventListener('resize', this._schedule);
        if (this._observer) this._observer.disconnect();
        this._observer = null;
        if (this._frame) cancelAnimationFrame(this._frame);
        this._frame = 0;
    }

    _report() {
        const width = window.innerWidth;
        if (width === this._lastWidth) return;
        this._lastWidth = width;
        // bubbles:false so an outer layout never hears a nested layout's event.
        this.dispatchEvent(new CustomEvent('rennedex:resize', { detail: { width }, bubbles: false }));
    }

    getSize() {
        return { width: window.innerWidth };
    }
}

// ---------------------------------------------------------------------------------------------
// <rennedex-summonable-panel open side size title css-class closable z-index>
// An overlay (backdrop + drawer from the right, or bottom sheet). Blazor's light-DOM children
// are shown through a <slot> and are never moved. A user close (×, backdrop, Escape) hides the
// panel and fires `rennedex:change` {open:false}; setting the `open` property fires nothing.
// closable="false" hides only the × button: backdrop and Escape still close, so no one is trapped.
// ---------------------------------------------------------------------------------------------
const panelStyles = `
:host { display: block; }
:host(:not([open])) { display: none; }
.backdrop { position: fixed; inset: 0; z-index: 1041;
    background: var(--isa-backdrop-bg, rgba(0, 0, 0, 0.4)); }
.surface { position: fixed; z-index: 1042; display: flex; flex-direction: column;
    box-sizing: border-box; outline: none;
    background: var(--isa-color-bg, #fff); color: var(--isa-color-text, #212529);
    box-shadow: var(--isa-shadow-popup, 0 0.5rem 1.5rem rgba(0, 0, 0, 0.2)); }
.surface.right { top: 0; right: 0; bottom: 0; width: 360px; max-width: 100vw;
    border-left: 1px solid var(--isa-color-border, #dee2e6); animation: rsp-in-right 0.2s ease-out; }
.surface.bottom { left: 0; right: 0; bottom: 0; height: 75vh; max-height: 100vh;
    border-top: 1px solid var(--isa-color-border, #dee2e6);
    border-radius: var(--isa-border-radius-lg, 0.75rem) var(--isa-border-radius-lg, 0.75rem) 0 0;
    animation: rsp-in-bottom 0.2s ease-out; }
.header { display: flex; align-items: center; gap: 0.5rem; padding: 0.75rem 1rem;
    border-bottom: 1px solid var(--isa-color-border, #dee2e6); }
.header[hidden] { display: none; }
.title { flex: 1; margin: 0; font-size: var(--isa-font-size-lg, 1.125rem); font-weight: 600;
    overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
.close { border: 0; background: transparent; color: inherit; font-size: 1.5rem; line-height: 1;
    padding: 0.25rem 0.5rem; cursor: pointer; border-radius: var(--isa-border-radius, 0.25rem); }
.close:hover { background: var(--isa-color-hover-bg, rgba(0, 0, 0, 0.06)); }
.close:focus-visible { outline: none; box-shadow: 0 0 0 0.2rem var(--isa-focus-shadow, rgba(13, 110, 253, 0.25)); }
.body { flex: 1; min-height: 0; overflow: auto; padding: 1rem; }
@keyframes rsp-in-right { from { transform: translateX(100%); } }
@keyframes rsp-in-bottom { from { transform: translateY(100%); } }
@media (prefers-reduced-motion: reduce) { .surface { animation: none !important; } }
`;

class RennedexSummonablePanel extends HTMLElement {
    static get observedAttributes() {
        return ['open', 'side', 'size', 'title', 'css-class', 'closable', 'z-index'];
    }

    constructor() {
        super();
        const root = this.attachShadow({ mode: 'open' });
        root.innerHTML = `<style>${panelStyles}</style>
<div class="backdrop" part="backdrop"></div>
<div class="surface" part="surface" role="dialog" aria-modal="true" tabindex="-1">
  <div class="header" part="header">
    <h2 class="title" part="title"></h2>
    <button type="button" class="close" part="close" aria-label="Close">&times;</button>
  </div>
  <div class="body" part="body"><slot></slot></div>
</div>`;
        this._backdrop = root.querySelector('.backdrop');
        this._surface = root.querySelector('.surface');
        this._header = root.querySelector('.header');
        this._title = root.querySelector('.title');
        this._closeButton = root.querySelector('.close');
        this._titleText = '';
        this._addedClasses = [];
        this._returnFocus = null;

        this._closeButton.addEventListener('click', () => this._userClose());
        this._backdrop.addEventListener('click', () => this._userClose());
        this._onKeyDown = (e) => {
            if (e.key === 'Escape' && this.open) {
                e.stopPropagation();
                this._userClose();
            }
        };
    }

    get open() { return this.hasAttribute('open'); }
    set open(value) { this.toggleAttribute('open', !!value); }

    get closable() { return this.getAttribute('closable') !== 'false'; }

    // The title is kept here rather than as an attribute: a host `title` attribute would show
    // as a tooltip over the whole panel (slotted content inherits it).
    get title() { return this._titleText; }
    set title(value) {
        this._titleText = value == null ? '' : String(value);
        this._render();
    }

    connectedCallback() {
        // A property assigned before the element was upgraded shadows the accessor; re-apply it.
        if (Object.prototype.hasOwnProperty.call(this, 'open')) {
            const value = this.open;
            delete this.open;
            this.open = value;
        }
        this._render();
        this._onOpenChanged();
    }

    disconnectedCallback() {
        // Blazor removes the element when the panel is closed from .NET.
        this._deactivate();
    }

    attributeChangedCallback(name, oldValue, newValue) {
        if (name === 'open') {
            this._onOpenChanged();
        } else if (name === 'title') {
            if (newValue === null) return; // our own removal below
            this._titleText = newValue;
            this.removeAttribute('title');
            this._render();
        } else {
            this._render();
        }
    }

    _render() {
        const side = this.getAttribute('side') === 'bottom' ? 'bottom' : 'right';
        this._surface.classList.toggle('right', side === 'right');
        this._surface.classList.toggle('bottom', side === 'bottom');

        // size is the drawer width or the sheet height; the other dimension stays full.
        const size = this.getAttribute('size') || '';
        this._surface.style.width = side === 'right' ? size : '';
        this._surface.style.height = side === 'bottom' ? size : '';

        const z = parseInt(this.getAttribute('z-index'), 10);
        this._backdrop.style.zIndex = Number.isFinite(z) ? String(z) : '';
        this._surface.style.zIndex = Number.isFinite(z) ? String(z + 1) : '';

        const title = this._titleText;
        this._title.textContent = title;
        if (title) this._surface.setAttribute('aria-label', title);
        else this._surface.removeAttribute('aria-label');

        this._header.hidden = !this.closable && !title;
        this._closeButton.hidden = !this.closable;

        // css-class goes onto the host; only the classes this element added are ever removed.
        const classes = (this.getAttribute('css-class') || '').split(/\s+/).filter(Boolean);
        this.classList.remove(...this._addedClasses);
        this.classList.add(...classes);
        this._addedClasses = classes;
    }

    _onOpenChanged() {
        if (!this.isConnected) return;
        if (this.open) {
            document.addEventListener('keydown', this._onKeyDown);
            if (!this._returnFocus) {
                this._returnFocus = document.activeElement;
                this._surface.focus({ preventScroll: true });
            }
        } else {
            this._deactivate();
        }
    }

    _deactivate() {
        document.removeEventListener('keydown', this._onKeyDown);
        const target = this._returnFocus;
        this._returnFocus = null;
        if (target && target.isConnected && typeof target.focus === 'function') target.focus();
    }

    _userClose() {
        if (!this.open) return;
        this.open = false;
        this.dispatchEvent(new CustomEvent('rennedex:change', { detail: { open: false }, bubbles: false }));
    }
}

// Tag name → class. Add new elements here; ensureCore defines any that are missing.
const elements = {
    'rennedex-responsive-layout': RennedexResponsiveLayout,
    'rennedex-summonable-panel': RennedexSummonablePanel,
    'rennedex-checkbox': RennedexCheckbox,
    'rennedex-switch': RennedexSwitch,
    'rennedex-chip': RennedexChip,
    'rennedex-rating': RennedexRating,
    'rennedex-icon': RennedexIcon,
    'rennedex-color-selector': RennedexColorSelector,
    'rennedex-slider': RennedexSlider,
    'rennedex-numeric-input': RennedexNumericInput,
    'rennedex-text-input': RennedexTextInput,
    'rennedex-date-selector': RennedexDateSelector,
    'rennedex-date-range-selector': RennedexDateRangeSelector,
    'rennedex-date-time-selector': RennedexDateTimeSelector,
    'rennedex-time-selector': RennedexTimeSelector,
    'rennedex-dropdown': RennedexDropdown,
    'rennedex-multi-select': RennedexMultiSelect,
    'rennedex-progress-bar': RennedexProgressBar,
    'rennedex-progress-circle': RennedexProgressCircle,
    'rennedex-loader': RennedexLoader,
    'rennedex-chart': RennedexChart,
    'rennedex-animation-effect': RennedexAnimationEffect,
    'rennedex-background': RennedexBackground,
    'rennedex-lightning-effect': RennedexLightningEffect,
    'rennedex-text-area': RennedexTextArea,
    'rennedex-tab': RennedexTab,
    'rennedex-image-analysis': RennedexImageAnalysis,
};

/** Defines every <rennedex-*> element that is not defined yet. Safe to call repeatedly. */
export function ensureCore() {
    if (typeof customElements === 'undefined') return;
    for (const [tag, ctor] of Object.entries(elements)) {
        if (!customElements.get(tag)) customElements.define(tag, ctor);
    }
}

/**
 * Forwards `eventName` on `el` to `dotNetRef.invokeMethodAsync(methodName, detail)`.
 * Returns a handle for dispose(); .NET receives it as an IJSObjectReference.
 */
// One listener per element, event and .NET method: a component that subscribes again (its renders
// can overlap while it awaits its first subscription) replaces its earlier listener.
const listeners = new WeakMap();

export function listen(el, eventName, dotNetRef, methodName) {
    if (!el) throw new Error(`rennedexCoreBridge.listen: no element for "${eventName}"`);
    const handler = (event) => {
        dotNetRef.invokeMethodAsync(methodName, event.detail ?? {}).catch((err) => {
            console.error(`rennedexCoreBridge: ${methodName} failed for "${eventName}"`, err);
        });
    };
    const own = listeners.get(el) ?? new Map();
    listeners.set(el, own);
    dispose(own.get(eventName + '|' + methodName));
    el.addEventListener(eventName, handler);
    const handle = { el, eventName, handler };
    own.set(eventName + '|' + methodName, handle);
    return handle;
}

/** Removes the listener added by listen(). Safe to call twice. */
export function dispose(handle) {
    if (!handle || !handle.el) return;
    handle.el.removeEventListener(handle.eventName, handle.handler);
    handle.el = null;
    handle.handler = null;
}

/** Assigns each key of the JSON object onto the element so its property setters run. */
export function setProps(el, propsJson) {
    if (!el || propsJson == null) return;
    const props = typeof propsJson === 'string' ? JSON.parse(propsJson) : propsJson;
    for (const [key, value] of Object.entries(props ?? {})) {
        el[key] = value;
    }
}

/** Calls el[method](...args), where argsJson is a JSON array string or null, and returns its result. */
export async function call(el, method, argsJson) {
    if (!el || typeof el[method] !== 'function') {
        throw new Error(`rennedexCoreBridge.call: element has no method "${method}"`);
    }
    const args = argsJson ? JSON.parse(argsJson) : [];
    return await el[method](...(Array.isArray(args) ? args : [args]));
}

/** document.getElementById, for callers that only know an element id. */
export function byId(id) {
    return document.getElementById(id);
}
