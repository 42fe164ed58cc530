// rennedexTerminalClient.js: xterm.js terminals, the floating window, clipboard and history for
// RennedexTerminalClient.
//
// One xterm instance per session container (keyed by the container id). Everything written to a
// terminal is also kept in an output buffer, so a terminal destroyed with discardBuffer=false can be
// re-created and the C# side writes the buffer back (loadOutputBuffer hands it over and clears it).
// Calls into .NET: OnTerminalInput(containerId, data) and OnTerminalResize(containerId, cols, rows).

const LIB = new URL('../lib/', import.meta.url).href;
const DEFAULT_FONT = '"Ubuntu Mono", "Fira Code", "Cascadia Code", "Courier New", monospace';
const MAX_BUFFER = 200000;
const HISTORY_KEY = 'rennedex-terminal-history';
const MAX_HISTORY = 50;

let Terminal = null;
let FitAddon = null;
let resizeHandler = null;
const terminals = new Map();   // containerId -> { term, fit, observer }
const buffers = new Map();     // containerId -> output text
const floating = new Map();    // wrapperId -> { placeholder, cleanup, restore }

function addStylesheet(href) {
    if (document.querySelector(`link[href="${href}"]`)) return;
    const link = document.createElement('link');
    link.rel = 'stylesheet';
    link.href = href;
    document.head.appendChild(link);
}

export async function loadXterm() {
    if (Terminal) return;
    addStylesheet(LIB + 'xterm/xterm.css');
    addStylesheet(LIB + 'fontsource/ubuntu-mono/400.css');
    addStylesheet(LIB + 'fontsource/vt323/index.css');
    const [xterm, fit] = await Promise.all([import(LIB + 'xterm/xterm.mjs'), import(LIB + 'xterm/addon-fit.mjs')]);
    Terminal = xterm.Terminal;
    FitAddon = fit.FitAddon;
    // xterm measures its cells when it opens, so the fonts must be there first.
    try { await Promise.all([document.fonts.load('14px "Ubuntu Mono"'), document.fonts.load('16px "VT323"')]); } catch { }
}

function fitTerminal(entry) {
    const el = entry.term.element;
    if (!el || !el.isConnected || el.offsetParent === null) return;
    try { entry.fit.fit(); } catch { }
}

export function initResizeHandler() {
    if (resizeHandler) return;
    resizeHandler = () => terminals.forEach(fitTerminal);
    window.addEventListener('resize', resizeHandler);
}

export function removeResizeHandler() {
    if (resizeHandler) window.removeEventListener('resize', resizeHandler);
    resizeHandler = null;
}

export function createTerminal(containerId, dotNetRef, scrollback, theme, cursorStyle, fontFamily, fontSize) {
    destroyTerminal(containerId, false);
    const term = new Terminal({
        scrollback: scrollback || 1000,
        theme: theme || undefined,
        cursorStyle: cursorStyle || 'block',
        cursorBlink: true,
        fontFamily: fontFamily || DEFAULT_FONT,
        fontSize: fontSize || 14
    });
    const fit = new FitAddon();
    term.loadAddon(fit);
    const entry = { term, fit, observer: null };
    terminals.set(containerId, entry);

    // A container that is not in the page (a collapsed terminal) gets a terminal that is opened
    // only when it is created again on a rendered container.
    const container = document.getElementById(containerId);
    if (!container) return { cols: term.cols, rows: term.rows };

    term.open(container);
    fitTerminal(entry);
    term.onData(data => dotNetRef.invokeMethodAsync('OnTerminalInput', containerId, data));
    term.onResize(size => dotNetRef.invokeMethodAsync('OnTerminalResize', containerId, size.cols, size.rows));
    if (typeof ResizeObserver === 'function') {
        entry.observer = new ResizeObserver(() => fitTerminal(entry));
        entry.observer.observe(container);
    }
    return { cols: term.cols, rows: term.rows };
}

export function writeOutput(containerId, text) {
    if (!text) return;
    const saved = (buffers.get(containerId) || '') + text;
    buffers.set(containerId, saved.length > MAX_BUFFER ? saved.slice(-MAX_BUFFER) : saved);
    const entry = terminals.get(containerId);
    if (entry) entry.term.write(text);
}

export function loadOutputBuffer(containerId) {
    const saved = buffers.get(containerId) || '';
    buffers.delete(containerId);
    return saved;
}

// The text of the line the cursor is on, wrapped rows joined: the C# side reads back a line the
// shell has edited (history, completion) from what the terminal shows.
export function getCursorLine(containerId) {
    const entry = terminals.get(containerId);
    if (!entry) return null;
    const buffer = entry.term.buffer.active;
    let y = buffer.baseY + buffer.cursorY;
    while (y > 0 && buffer.getLine(y)?.isWrapped) y--;
    let text = buffer.getLine(y)?.translateToString() ?? '';
    while (buffer.getLine(y + 1)?.isWrapped) text += buffer.getLine(++y).translateToString();
    return text.trimEnd();
}

export function destroyTerminal(containerId, discardBuffer) {
    const entry = terminals.get(containerId);
    if (entry) {
        if (entry.observer) entry.observer.disconnect();
        entry.term.dispose();
        terminals.delete(containerId);
    }
    if (discardBuffer) buffers.delete(containerId);
}

export function setTerminalVisible(containerId, visible) {
    const container = document.getElementById(containerId);
    if (container) container.style.display = visible ? '' : 'none';
    const entry = terminals.get(containerId);
    if (visible && entry) requestAnimationFrame(() => { fitTerminal(entry); entry.term.refresh(0, entry.term.rows - 1); });
}

export function focusTerminal(containerId) {
    const entry = terminals.get(containerId);
    if (entry) entry.term.focus();
}

export function updateTheme(containerId, theme, cursorStyle, fontFamily, fontSize) {
    const entry = terminals.get(containerId);
    if (!entry) return;
    entry.term.options.theme = theme || {};
    entry.term.options.cursorStyle = cursorStyle || 'block';
    entry.term.options.fontFamily = fontFamily || DEFAULT_FONT;
    entry.term.options.fontSize = fontSize || 14;
    fitTerminal(entry);
}

// css: "--isa-term-bg:#000; --isa-term-accent:#fff;"
export function setCssVariables(wrapperId, css) {
    const el = document.getElementById(wrapperId);
    if (!el || !css) return;
    for (const declaration of css.split(';')) {
        const colon = declaration.indexOf(':');
        if (colon > 0) el.style.setProperty(declaration.slice(0, colon).trim(), declaration.slice(colon + 1).trim());
    }
}

export function scrollTabArea(elementId, deltaPx) {
    const el = document.getElementById(elementId);
    if (el) el.scrollBy({ left: deltaPx, behavior: 'smooth' });
}

// ---- clipboard ----

function allText(term) {
    const buffer = term.buffer.active;
    const lines = [];
    for (let i = 0; i < buffer.length; i++) lines.push(buffer.getLine(i)?.translateToString(true) ?? '');
    while (lines.length && !lines[lines.length - 1]) lines.pop();
    return lines.join('\n');
}

export async function copySelection(containerId) {
    const entry = terminals.get(containerId);
    if (entry && entry.term.hasSelection()) await navigator.clipboard.writeText(entry.term.getSelection());
}

export async function copyAllOutput(containerId) {
    const entry = terminals.get(containerId);
    if (entry) await navigator.clipboard.writeText(allText(entry.term));
}

export function selectAll(containerId) {
    const entry = terminals.get(containerId);
    if (entry) entry.term.selectAll();
}

// ---- history (localStorage, newest last) ----

export function loadHistory() {
    try { return JSON.parse(localStorage.getItem(HISTORY_KEY) || '[]'); } catch { return []; }
}

export function addHistoryEntry(command) {
    const history = loadHistory();
    if (history[history.length - 1] === command) return;
    history.push(command);
    localStorage.setItem(HISTORY_KEY, JSON.stringify(history.slice(-MAX_HISTORY)));
}

export function destroyAll() {
    for (const id of [...terminals.keys()]) destroyTerminal(id, true);
    buffers.clear();
    for (const id of [...floating.keys()]) destroyFloating(id);
    removeResizeHandler();
}

// ---- floating window ----
// The wrapper moves to document.body so no ancestor clips or transforms it; a placeholder marks
// where it goes back. Its class (rennedex-terminal-floating) gives position: fixed; the geometry is
// set inline here.

const MIN_WIDTH = 320;
const MIN_HEIGHT = 180;

function fitInside(wrapper) {
    terminals.forEach(entry => { if (wrapper.contains(entry.term.element)) fitTerminal(entry); });
}

function place(wrapper, left, top, width, height) {
    width = Math.max(MIN_WIDTH, Math.min(width, window.innerWidth));
    height = Math.max(MIN_HEIGHT, Math.min(height, window.innerHeight));
    left = Math.max(0, Math.min(left, window.innerWidth - width));
    top = Math.max(0, Math.min(top, window.innerHeight - height));
    Object.assign(wrapper.style, { left: `${left}px`, top: `${top}px`, width: `${width}px`, height: `${height}px` });
    fitInside(wrapper);
}

export function initFloating(wrapperId, width) {
    const wrapper = document.getElementById(wrapperId);
    if (!wrapper || floating.has(wrapperId)) return;
    const placeholder = document.createComment('rennedex-terminal');
    wrapper.parentNode.insertBefore(placeholder, wrapper);
    document.body.appendChild(wrapper);

    const w = parseInt(width, 10) || 600;
    const h = 400;
    place(wrapper, window.innerWidth - w - 24, window.innerHeight - h - 24, w, h);

    // Drag by the tab bar (not by its buttons); resize by the corner handle and the four edges.
    const onPointerDown = e => {
        const target = e.target;
        let mode = null;
        if (target.closest('.rennedex-terminal-resize-handle')) mode = 'se';
        else if (target.closest('.rennedex-terminal-edge-top')) mode = 'n';
        else if (target.closest('.rennedex-terminal-edge-bottom')) mode = 's';
        else if (target.closest('.rennedex-terminal-edge-left')) mode = 'w';
        else if (target.closest('.rennedex-terminal-edge-right')) mode = 'e';
        else if (target.closest('.rennedex-terminal-tabbar') && !target.closest('button')) mode = 'move';
        if (!mode) return;
        e.preventDefault();
        const start = { x: e.clientX, y: e.clientY, rect: wrapper.getBoundingClientRect() };
        const onMove = ev => {
            const dx = ev.clientX - start.x, dy = ev.clientY - start.y, r = start.rect;
            if (mode === 'move') place(wrapper, r.left + dx, r.top + dy, r.width, r.height);
            else if (mode === 'se') place(wrapper, r.left, r.top, r.width + dx, r.height + dy);
            else if (mode === 'e') place(wrapper, r.left, r.top, r.width + dx, r.height);
            else if (mode === 's') place(wrapper, r.left, r.top, r.width, r.height + dy);
            else if (mode === 'w') place(wrapper, r.left + dx, r.top, r.width - dx, r.height);
            else if (mode === 'n') place(wrapper, r.left, r.top + dy, r.width, r.height - dy);
        };
        const onUp = () => {
            window.removeEventListener('pointermove', onMove);
            window.removeEventListener('pointerup', onUp);
        };
        window.addEventListener('pointermove', onMove);
        window.addEventListener('pointerup', onUp);
    };
    wrapper.addEventListener('pointerdown', onPointerDown);
    floating.set(wrapperId, { placeholder, restore: null, cleanup: () => wrapper.removeEventListener('pointerdown', onPointerDown) });
}

export function destroyFloating(wrapperId) {
    const state = floating.get(wrapperId);
    if (!state) return;
    floating.delete(wrapperId);
    state.cleanup();
    const wrapper = document.getElementById(wrapperId);
    if (wrapper) {
        // When Blazor has already rendered the docked layout, its own style replaced this geometry.
        if (wrapper.classList.contains('rennedex-terminal-floating')) {
            for (const p of ['left', 'top', 'width', 'height']) wrapper.style.removeProperty(p);
        }
        if (state.placeholder.parentNode) state.placeholder.parentNode.insertBefore(wrapper, state.placeholder);
        fitInside(wrapper);
    }
    state.placeholder.remove();
}

export function snapFloating(wrapperId, position) {
    const wrapper = document.getElementById(wrapperId);
    const state = floating.get(wrapperId);
    if (!wrapper || !state) return;
    state.restore = null;
    const w = window.innerWidth / 2, h = window.innerHeight / 2;
    const left = position.endsWith('right') ? w : 0;
    const top = position.startsWith('bottom') ? h : 0;
    place(wrapper, left, top, w, h);
}

// Toggles between the whole viewport and the size before.
export function maximizeFloating(wrapperId) {
    const wrapper = document.getElementById(wrapperId);
    const state = floating.get(wrapperId);
    if (!wrapper || !state) return;
    if (state.restore) {
        const r = state.restore;
        state.restore = null;
        place(wrapper, r.left, r.top, r.width, r.height);
        return;
    }
    const r = wrapper.getBoundingClientRect();
    state.restore = { left: r.left, top: r.top, width: r.width, height: r.height };
    place(wrapper, 0, 0, window.innerWidth, window.innerHeight);
}
