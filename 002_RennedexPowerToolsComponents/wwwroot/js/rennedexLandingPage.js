// rennedexLandingPage.js: browser side of RennedexLandingPage, the landing-page designer.
//
// Every export takes the editor's root id (the element with id=editorId) first unless noted.
// The page canvas is the root's `.rennedex-lp-preview` (the theme scope). The DOM it works on:
//   [data-section-id]             one wrapper per section on the canvas (only there)
//   [data-subcomponent-id]        sub-components and cards; [data-field-key] their text fields
//   img[data-image-field-key]     images; [data-grid-id][data-cell-index] grid cells
//   [data-tracking-id]            observed elements; [data-popup-target] buttons opening a popup
//   .rennedex-lp-drag-handle      drags its sub-component, or its section when outside any
//   [data-tree-id]                tree rows, hover-synced with the canvas element of that id
//   .rennedex-lp-resizer-left/-right  handles resizing the element before / after them
//   .rennedex-lp-object-toolbar   placed over the selected sub-component by positionFormatToolbars
//   .rennedex-lp-format-toolbar, .rennedex-lp-fmt-popover  pressing there keeps the text selection
//   .rennedex-lp-readonly on the root: no inline editing
// Clicks this module handles on the canvas (a field, an image, a sub-component) do not reach the
// Blazor handlers above them, so a section's @onclick sees only clicks elsewhere in it. Editor
// chrome (drag handles, toolbars, overlays, grid handles and hints, placeholders, [data-lp-chrome])
// is dropped from captured and exported HTML.
//
// .NET callbacks on the reference given to init: OnSectionReordered, MoveSubComponent,
// MoveSubComponentToCell, OnKeyDown, OnInlineEditStarted, OnInlineTextChanged, OnFieldSelected,
// OnImageSelected, OnTextSelectionChanged, ClosePopovers, UpdateSubComponentAlignment,
// UpdateGridColumnWidths, ApplyElementCssProperty, OnCssElementPicked, OnMenuAnchorPicked.
//
// Exports: init, dispose, initDragDrop, initKeyboard, disposeKeyboard, initInlineEditing,
// disposeInlineEditing, initPanelResize, disposePanelResize, initSectionsPanelResize,
// disposeSectionsPanelResize, initSidebarHoverSync, initObservationTracking,
// disposeObservationTracking, initPageLifecycle, disposePageLifecycle, initCssPicker,
// disposeCssPicker, initAnchorPicker, disposeAnchorPicker, positionFormatToolbars,
// setupGridResizeHandlers, formatElementSelection, saveSelection, restoreAndFormat,
// applyFontSizeToSubComponent, getCurrentFontSizePx, getComputedFontSizePx, getElementWidthPercent,
// scrollToSection, scrollElement, getElementInnerHtml, getElementStyleTemplate,
// scrollEditorToOffset, getEditorCursorOffset, updateJsHighlight, validateScriptUrl,
// toggleFullscreen, confirmDialog, showAlert, fetchUrlAsBytes, getImageNaturalDimensions,
// waitForRender, capturePopupContent, exportFullHtml, buildGdprModule, downloadHtml, downloadText,
// downloadIsal, downloadBytesBase64.

import { saveBlob } from './rennedexImageLibrary.js';

const editors = new Map();

const CHROME = '.rennedex-lp-drag-handle, .rennedex-lp-object-toolbar, .rennedex-lp-format-toolbar, '
    + '.rennedex-lp-fmt-popover, .rennedex-lp-section-overlay, .rennedex-lp-edit-indicator, '
    + '.rennedex-lp-expand-btn, .rennedex-lp-grid-resize-handle, .rennedex-lp-grid-cell-hint, '
    + '.rennedex-lp-image-placeholder, .rennedex-lp-empty-hint, [data-lp-chrome]';
const STATE_CLASSES = ['rennedex-lp-selected', 'rennedex-lp-hover', 'rennedex-lp-dragging',
    'rennedex-lp-drop-before', 'rennedex-lp-drop-after', 'rennedex-lp-drop-into',
    'rennedex-lp-pick-hover', 'rennedex-lp-grid-cell-droptarget'];
const KEEP_SELECTION = '.rennedex-lp-format-toolbar, .rennedex-lp-fmt-popover, .rennedex-lp-object-toolbar';
const SHORTCUTS = new Set(['z', 'y', 's', 'o', 'n', 'e', ',', 'f']);

// ── Registry and small helpers ──────────────────────────────────────────

function state(editorId) {
    let st = editors.get(editorId);
    if (!st) {
        st = { id: editorId, ref: null, listeners: new Map(), runtimes: {}, editing: null };
        editors.set(editorId, st);
    }
    return st;
}

const root = editorId => document.getElementById(editorId);

function canvas(editorId) {
    const r = root(editorId);
    if (!r) return null;
    return r.querySelector('.rennedex-lp-canvas .rennedex-lp-preview') || r.querySelector('.rennedex-lp-preview') || r;
}

function call(st, method, ...args) {
    if (!st.ref) return Promise.resolve();
    return st.ref.invokeMethodAsync(method, ...args).catch(err => console.warn('[rennedexLandingPage]', method, err));
}

function listen(st, group, target, type, handler, options) {
    target.addEventListener(type, handler, options);
    if (!st.listeners.has(group)) st.listeners.set(group, []);
    st.listeners.get(group).push(() => target.removeEventListener(type, handler, options));
}

function unlisten(st, group) {
    (st.listeners.get(group) || []).forEach(remove => remove());
    st.listeners.delete(group);
}

function off(editorId, group) {
    const st = editors.get(editorId);
    if (st) unlisten(st, group);
}

const q = value => '"' + String(value).replace(/["\\]/g, '\\$&') + '"';
const elementOf = node => (node && node.nodeType === 1 ? node : (node ? node.parentElement : null));
const sectionOf = el => (el ? el.closest('[data-section-id]') : null);
const subOf = el => (el ? el.closest('[data-subcomponent-id]') : null);

function inCanvas(st, node) {
    const c = canvas(st.id);
    const el = elementOf(node);
    return !!(c && el && c.contains(el) && sectionOf(el) && !el.closest('.rennedex-lp-carousel-linked-page'));
}

function escHtml(text) {
    return String(text == null ? '' : text).replace(/[&<>"']/g, ch =>
        ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' })[ch]);
}

const px = value => (Number.isFinite(parseFloat(value)) ? parseFloat(value) : 0);

// A copy of el without editor chrome, editing attributes, state classes or Blazor markers.
function cleanClone(el) {
    const copy = el.cloneNode(true);
    copy.querySelectorAll(CHROME).forEach(n => n.remove());
    const walker = document.createTreeWalker(copy, NodeFilter.SHOW_COMMENT);
    const comments = [];
    while (walker.nextNode()) comments.push(walker.currentNode);
    comments.forEach(c => c.remove());
    for (const node of [copy, ...copy.querySelectorAll('*')]) {
        node.removeAttribute('contenteditable');
        node.removeAttribute('spellcheck');
        for (const a of Array.from(node.attributes)) {
            if (a.name.startsWith('_bl_')) node.removeAttribute(a.name);
        }
        if (node.classList) {
            STATE_CLASSES.forEach(c => node.classList.remove(c));
            if (node.classList.length === 0) node.removeAttribute('class');
        }
    }
    return copy;
}

// ── init / dispose ──────────────────────────────────────────────────────

export function init(editorId, dotNetRef) {
    const st = state(editorId);
    st.ref = dotNetRef;
    unlisten(st, 'base');
    // Highlight overlays follow their textarea's scroll.
    listen(st, 'base', document, 'scroll', e => {
        const ta = e.target;
        if (!ta || ta.tagName !== 'TEXTAREA') return;
        const pre = ta.dataset.lpHighlight ? document.getElementById(ta.dataset.lpHighlight)
            : (ta.classList.contains('rennedex-lp-highlight-textarea') && ta.parentElement
                ? ta.parentElement.querySelector('.rennedex-lp-highlight-pre') : null);
        if (pre) { pre.scrollTop = ta.scrollTop; pre.scrollLeft = ta.scrollLeft; }
    }, true);
    listen(st, 'base', document, 'scroll', () => placeToolbars(st), true);
    listen(st, 'base', window, 'resize', () => { placeToolbars(st); layoutGridHandles(st); });
    const r = root(editorId);
    if (r && !st.observer) {
        st.observer = new MutationObserver(() => {
            if (st.mutationFrame) return;
            st.mutationFrame = requestAnimationFrame(() => { st.mutationFrame = 0; afterMutation(st); });
        });
        st.observer.observe(r, { childList: true, subtree: true });
    }
}

export function dispose(editorId) {
    const st = editors.get(editorId);
    if (!st) return;
    disposeInlineEditing(editorId);
    stopPicker(st, 'cssPicker');
    stopPicker(st, 'anchorPicker');
    Object.keys(st.runtimes).forEach(k => stopRuntime(st, k));
    for (const group of Array.from(st.listeners.keys())) unlisten(st, group);
    if (st.observer) st.observer.disconnect();
    if (st.mutationFrame) cancelAnimationFrame(st.mutationFrame);
    editors.delete(editorId);
}

function afterMutation(st) {
    if (st.inline) markEditable(st);
    const p = st.pendingScroll;
    if (p && Date.now() < p.until) {
        const r = root(st.id);
        const ta = r && r.querySelector('.' + p.cls);
        if (ta && ta !== p.applied) { p.applied = ta; scrollTextarea(ta, p.offset); }
    }
}

// ── Drag and drop: reorder sections, move sub-components, drop into grid cells ──

export function initDragDrop(editorId) {
    const st = state(editorId);
    unlisten(st, 'drag');
    listen(st, 'drag', document, 'pointerdown', e => startDrag(st, e));
    // A click that ends a drag is swallowed, so it selects nothing.
    listen(st, 'drag', document, 'click', e => {
        if (st.swallowClick) { st.swallowClick = false; e.preventDefault(); e.stopPropagation(); }
    }, true);
}

function startDrag(st, e) {
    if (e.button !== 0 || st.picker) return;
    const handle = e.target.closest && e.target.closest('.rennedex-lp-drag-handle');
    const c = canvas(st.id);
    if (!handle || !c || !c.contains(handle)) return;
    const item = handle.parentElement && handle.parentElement.closest('[data-subcomponent-id], [data-section-id]');
    if (!item || root(st.id).classList.contains('rennedex-lp-readonly')) return;
    e.preventDefault();
    const drag = { item, sub: item.hasAttribute('data-subcomponent-id'), x0: e.clientX, y0: e.clientY, started: false, target: null };
    const move = ev => {
        if (!drag.started) {
            if (Math.hypot(ev.clientX - drag.x0, ev.clientY - drag.y0) < 4) return;
            drag.started = true;
            item.classList.add('rennedex-lp-dragging');
            root(st.id).classList.add('rennedex-lp-drag-active');
        }
        ev.preventDefault();
        setDropTarget(drag, findDropTarget(st, drag, ev.clientX, ev.clientY));
    };
    const end = ev => {
        document.removeEventListener('pointermove', move);
        document.removeEventListener('pointerup', end);
        document.removeEventListener('pointercancel', end);
        item.classList.remove('rennedex-lp-dragging');
        const r = root(st.id);
        if (r) r.classList.remove('rennedex-lp-drag-active');
        const target = drag.target;
        setDropTarget(drag, null);
        if (!drag.started) return;
        st.swallowClick = true;
        setTimeout(() => { st.swallowClick = false; }, 0);
        if (ev.type === 'pointerup' && target) finishDrop(st, drag, target);
    };
    document.addEventListener('pointermove', move);
    document.addEventListener('pointerup', end);
    document.addEventListener('pointercancel', end);
}

function findDropTarget(st, drag, x, y) {
    const c = canvas(st.id);
    const hit = document.elementFromPoint(x, y);
    if (!hit || !c.contains(hit) || drag.item.contains(hit)) return null;
    if (hit.closest('.rennedex-lp-carousel-linked-page')) return null;
    if (!drag.sub) {
        const sec = sectionOf(hit);
        if (!sec || sec === drag.item) return null;
        const r = sec.getBoundingClientRect();
        return { kind: 'section', el: sec, before: y < r.top + r.height / 2 };
    }
    const isGrid = drag.item.hasAttribute('data-grid-resize') || drag.item.classList.contains('rennedex-lp-grid-block');
    const cell = hit.closest('[data-grid-id][data-cell-index]');
    if (cell && !isGrid && sectionOf(cell)) return { kind: 'cell', el: cell };
    const sub = subOf(hit);
    if (sub && sub !== drag.item && sectionOf(sub)) {
        const r = sub.getBoundingClientRect();
        const ps = getComputedStyle(sub.parentElement);
        const row = ps.display.includes('grid') || (ps.display.includes('flex') && !ps.flexDirection.startsWith('column'));
        const before = row ? x < r.left + r.width / 2 : y < r.top + r.height / 2;
        return { kind: 'sub', el: sub, before };
    }
    const sec = sectionOf(hit);
    return sec ? { kind: 'end', el: sec } : null;
}

function setDropTarget(drag, target) {
    if (drag.target) {
        drag.target.el.classList.remove('rennedex-lp-drop-before', 'rennedex-lp-drop-after', 'rennedex-lp-drop-into');
    }
    drag.target = target;
    if (!target) return;
    const cls = target.kind === 'cell' || target.kind === 'end' ? 'rennedex-lp-drop-into'
        : (target.before ? 'rennedex-lp-drop-before' : 'rennedex-lp-drop-after');
    target.el.classList.add(cls);
}

function finishDrop(st, drag, target) {
    if (!drag.sub) {
        call(st, 'OnSectionReordered', drag.item.dataset.sectionId, target.el.dataset.sectionId, target.before);
        return;
    }
    const subId = drag.item.dataset.subcomponentId;
    const sec = sectionOf(target.el);
    const sectionId = sec.dataset.sectionId;
    if (target.kind === 'cell') {
        call(st, 'MoveSubComponentToCell', subId, sectionId, target.el.dataset.gridId, parseInt(target.el.dataset.cellIndex, 10) || 0);
        return;
    }
    // The index is a position in the section's list once the moved item is taken out.
    const ids = [];
    sec.querySelectorAll('[data-subcomponent-id]').forEach(el => {
        const id = el.dataset.subcomponentId;
        if (id !== subId && !ids.includes(id) && !el.closest('.rennedex-lp-carousel-linked-page')) ids.push(id);
    });
    let index = ids.length;
    if (target.kind === 'sub') {
        index = ids.indexOf(target.el.dataset.subcomponentId) + (target.before ? 0 : 1);
    }
    call(st, 'MoveSubComponent', subId, sectionId, Math.max(0, index));
}

// ── Keyboard shortcuts ──────────────────────────────────────────────────

export function initKeyboard(editorId) {
    const st = state(editorId);
    unlisten(st, 'keys');
    listen(st, 'keys', document, 'keydown', e => {
        if (!(e.ctrlKey || e.metaKey) || e.altKey) return;
        const key = (e.key || '').toLowerCase();
        if (!SHORTCUTS.has(key) || (key === 'f' && !e.shiftKey)) return;
        const r = root(editorId);
        const t = e.target;
        if (!r || (t !== document.body && t !== document.documentElement && !r.contains(t))) return;
        // Undo inside a plain form field stays the field's own.
        if ((key === 'z' || key === 'y') && t.closest && t.closest('input, textarea, select')) return;
        e.preventDefault();
        if (st.editing) commitEdit(st);
        call(st, 'OnKeyDown', key, true, e.shiftKey);
    });
}

export function disposeKeyboard(editorId) {
    off(editorId, 'keys');
}

// ── Inline editing ──────────────────────────────────────────────────────

export function initInlineEditing(editorId) {
    const st = state(editorId);
    unlisten(st, 'inline');
    st.inline = true;
    markEditable(st);
    listen(st, 'inline', document, 'focusin', e => {
        const el = editableOf(st, e.target);
        if (el) beginEdit(st, el, true);
    });
    listen(st, 'inline', document, 'focusout', e => {
        if (st.editing && e.target === st.editing.el) {
            commitEdit(st);
            const next = e.relatedTarget;
            if (!(next && next.closest && next.closest(KEEP_SELECTION))) reportSelection(st, 0, 0, false);
        }
    });
    listen(st, 'inline', document, 'beforeinput', e => {
        const el = editableOf(st, e.target);
        if (el && (!st.editing || st.editing.el !== el)) beginEdit(st, el, false);
    });
    listen(st, 'inline', document, 'paste', e => {
        if (!editableOf(st, e.target)) return;
        e.preventDefault();
        document.execCommand('insertText', false, (e.clipboardData && e.clipboardData.getData('text/plain')) || '');
    });
    listen(st, 'inline', document, 'drop', e => {
        if (editableOf(st, e.target)) e.preventDefault();
    }, true);
    listen(st, 'inline', document, 'keydown', e => {
        const el = editableOf(st, e.target);
        if (!el) return;
        if ((e.key === 'Enter' && !isHtmlField(el) && el.tagName !== 'UL') || e.key === 'Escape') {
            e.preventDefault();
            el.blur();
        }
    });
    listen(st, 'inline', document, 'mousedown', e => {
        const r = root(editorId);
        if (!r || !r.contains(e.target)) return;
        const keep = e.target.closest(KEEP_SELECTION);
        if (keep && !e.target.closest('input, select, textarea')) e.preventDefault();
        if (!keep && r.querySelector('.rennedex-lp-fmt-popover') && !e.target.closest('.rennedex-lp-push-panel-right')) {
            call(st, 'ClosePopovers');
        }
    });
    listen(st, 'inline', document, 'click', e => onCanvasClick(st, e));
    // A link on the canvas goes nowhere while editing. In the capture phase, so this comes before
    // Blazor's own link handling also when a mode switch has added the listeners again.
    listen(st, 'inline', document, 'click', e => {
        if (!st.picker && inCanvas(st, e.target) && e.target.closest('a[href]')) e.preventDefault();
    }, true);
    listen(st, 'inline', document, 'selectionchange', () => {
        clearTimeout(st.selTimer);
        st.selTimer = setTimeout(() => onSelectionChange(st), 80);
    });
}

export function disposeInlineEditing(editorId) {
    const st = editors.get(editorId);
    if (!st) return;
    if (st.editing) commitEdit(st);
    unlisten(st, 'inline');
    st.inline = false;
    clearTimeout(st.selTimer);
    const c = canvas(editorId);
    if (c) c.querySelectorAll('[contenteditable]').forEach(el => el.removeAttribute('contenteditable'));
}

function markEditable(st) {
    const r = root(st.id);
    const c = canvas(st.id);
    if (!r || !c) return;
    const readOnly = r.classList.contains('rennedex-lp-readonly');
    c.querySelectorAll('[data-section-id] [data-field-key]').forEach(el => {
        if (el.tagName === 'IMG' || el.closest('.rennedex-lp-carousel-linked-page')) return;
        if (readOnly) el.removeAttribute('contenteditable');
        else if (el.getAttribute('contenteditable') !== 'true') el.setAttribute('contenteditable', 'true');
    });
    c.querySelectorAll('[contenteditable="true"] .rennedex-lp-drag-handle').forEach(h => h.setAttribute('contenteditable', 'false'));
}

function editableOf(st, node) {
    const el = elementOf(node);
    const field = el && el.closest ? el.closest('[data-field-key][contenteditable="true"]') : null;
    return field && inCanvas(st, field) ? field : null;
}

// Text sub-components and custom bodies keep HTML; every other field is plain text.
function isHtmlField(el) {
    const key = el.dataset.fieldKey;
    return key === 'body' || (key === 'content' && el.hasAttribute('data-subcomponent-id'));
}

function fieldInfo(el) {
    const sub = subOf(el);
    return {
        sectionId: sectionOf(el).dataset.sectionId,
        fieldKey: el.dataset.fieldKey,
        subId: sub ? sub.dataset.subcomponentId : ''
    };
}

function fieldValue(el) {
    if (el.tagName === 'UL') {
        return Array.from(el.querySelectorAll('li')).map(li => li.textContent.trim()).filter(Boolean).join('\n');
    }
    if (isHtmlField(el)) return cleanClone(el).innerHTML.trim();
    let text = el.innerText.trim();
    if (el.dataset.fieldKey === 'quote') text = text.replace(/^"+|"+$/g, '');
    return text;
}

function beginEdit(st, el, announce) {
    if (st.editing && st.editing.el === el) return;
    if (st.editing) commitEdit(st);
    const info = fieldInfo(el);
    // The child nodes Blazor rendered are kept, so they can be put back before the new value
    // renders: Blazor removes exactly the nodes it inserted.
    st.editing = { el, ...info, nodes: Array.from(el.childNodes), start: fieldValue(el) };
    if (announce) call(st, 'OnInlineEditStarted', info.sectionId, info.fieldKey, info.subId);
}

function commitEdit(st) {
    const ed = st.editing;
    st.editing = null;
    if (!ed) return;
    const value = fieldValue(ed.el);
    if (value === ed.start) return;
    ed.el.replaceChildren(...ed.nodes);
    call(st, 'OnInlineTextChanged', ed.sectionId, ed.fieldKey, value, ed.subId);
}

function onCanvasClick(st, e) {
    if (st.picker || !inCanvas(st, e.target)) return;
    const t = e.target;
    const img = t.closest('img[data-image-field-key]');
    const sec = sectionOf(t);
    if (img) {
        const sub = subOf(img);
        e.stopPropagation();
        call(st, 'OnImageSelected', sec.dataset.sectionId, img.dataset.imageFieldKey, sub ? sub.dataset.subcomponentId : '');
        return;
    }
    if (editableOf(st, t)) { e.stopPropagation(); return; }
    const sub = subOf(t);
    if (sub && sec.contains(sub)) {
        e.stopPropagation();
        call(st, 'OnFieldSelected', sec.dataset.sectionId, '', sub.dataset.subcomponentId);
    }
}

function onSelectionChange(st) {
    const sel = document.getSelection();
    const el = sel && sel.rangeCount ? editableOf(st, sel.anchorNode) : null;
    if (el) {
        const range = sel.getRangeAt(0);
        st.lastRange = serializeRange(el, range);
        if (!range.collapsed) {
            const rect = range.getBoundingClientRect();
            // The toolbar's top-left goes 44 px above the selection, in viewport pixels.
            reportSelection(st, Math.max(4, rect.left), Math.max(4, rect.top - 44), true);
            return;
        }
    } else {
        const a = document.activeElement;
        if (a && a.closest && a.closest(KEEP_SELECTION)) return;
    }
    reportSelection(st, 0, 0, false);
}

function reportSelection(st, left, top, has) {
    const key = has ? Math.round(left) + ',' + Math.round(top) : '';
    if (key === st.selKey) return;
    st.selKey = key;
    call(st, 'OnTextSelectionChanged', left, top, has);
}

// ── Selections kept as text offsets, so they survive a re-render ─────────

function textOffset(container, node, offset) {
    const r = document.createRange();
    r.selectNodeContents(container);
    r.setEnd(node, offset);
    return r.toString().length;
}

function serializeRange(el, range) {
    return {
        ...fieldInfo(el),
        start: textOffset(el, range.startContainer, range.startOffset),
        end: textOffset(el, range.endContainer, range.endOffset)
    };
}

function findField(st, saved) {
    const c = canvas(st.id);
    if (!c || !saved) return null;
    const scope = saved.subId ? `[data-subcomponent-id=${q(saved.subId)}]` : `[data-section-id=${q(saved.sectionId)}]`;
    const key = `[data-field-key=${q(saved.fieldKey)}]`;
    return c.querySelector(scope + key) || c.querySelector(scope + ' ' + key);
}

function restoreRange(el, saved) {
    const range = document.createRange();
    range.selectNodeContents(el);
    const walker = document.createTreeWalker(el, NodeFilter.SHOW_TEXT);
    let pos = 0;
    let startSet = false;
    while (walker.nextNode()) {
        const n = walker.currentNode;
        const len = n.data.length;
        if (!startSet && saved.start <= pos + len) { range.setStart(n, saved.start - pos); startSet = true; }
        if (startSet && saved.end <= pos + len) { range.setEnd(n, saved.end - pos); break; }
        pos += len;
    }
    const sel = document.getSelection();
    sel.removeAllRanges();
    sel.addRange(range);
    return range;
}

function liveOrSaved(st, saved) {
    const sel = document.getSelection();
    const live = sel && sel.rangeCount ? editableOf(st, sel.anchorNode) : null;
    if (live && !sel.getRangeAt(0).collapsed) return { el: live, saved: serializeRange(live, sel.getRangeAt(0)) };
    const el = findField(st, saved);
    return el ? { el, saved } : null;
}

// ── Formatting (execCommand) ────────────────────────────────────────────

function applyFormat(st, target, command, value) {
    const { el, saved } = target;
    const align = { justifyLeft: 'left', justifyCenter: 'center', justifyRight: 'right' }[command];
    if (align && el.hasAttribute('data-subcomponent-id') && el.dataset.fieldKey === 'content') {
        call(st, 'UpdateSubComponentAlignment', el.dataset.subcomponentId, align);
        return;
    }
    el.focus({ preventScroll: true });
    beginEdit(st, el, false);
    restoreRange(el, saved);
    if (command === 'fontSize') {
        const size = /^\d+(\.\d+)?$/.test(String(value)) ? value + 'px' : String(value);
        document.execCommand('styleWithCSS', false, false);
        document.execCommand('fontSize', false, '7');
        el.querySelectorAll('font[size="7"]').forEach(f => {
            const span = document.createElement('span');
            span.style.fontSize = size;
            span.append(...f.childNodes);
            f.replaceWith(span);
        });
    } else {
        document.execCommand('styleWithCSS', false, true);
        document.execCommand(command, false, value || null);
    }
    const sel = document.getSelection();
    if (sel.rangeCount) st.lastRange = serializeRange(el, sel.getRangeAt(0));
}

export function formatElementSelection(editorId, command, value) {
    const st = state(editorId);
    const target = liveOrSaved(st, st.lastRange);
    if (target) applyFormat(st, target, command, value);
}

export function saveSelection(editorId) {
    const st = state(editorId);
    const target = liveOrSaved(st, st.lastRange);
    st.savedRange = target ? target.saved : null;
}

export function restoreAndFormat(editorId, command, value) {
    const st = state(editorId);
    const target = liveOrSaved(st, st.savedRange || st.lastRange);
    if (target) applyFormat(st, target, command, value);
}

// The size goes into the page CSS through ApplyElementCssProperty, on the block's own text
// elements when it has them.
export function applyFontSizeToSubComponent(editorId, subComponentId, size) {
    const st = state(editorId);
    const c = canvas(editorId);
    const el = c && c.querySelector(`[data-subcomponent-id=${q(subComponentId)}]`);
    if (!el) return;
    const sel = `[data-subcomponent-id=${q(subComponentId)}]`;
    const inner = el.querySelector('h1, h2, h3, h4, h5, h6, p, li');
    call(st, 'ApplyElementCssProperty', inner ? `${sel} :is(h1, h2, h3, h4, h5, h6, p, li)` : sel, 'font-size', size);
}

// ── Measurements ────────────────────────────────────────────────────────

export function getCurrentFontSizePx(editorId) {
    const st = state(editorId);
    const c = canvas(editorId);
    if (!c) return 0;
    let el = null;
    const selected = st.selectedSubId ? c.querySelector(`[data-subcomponent-id=${q(st.selectedSubId)}]`) : null;
    if (selected && selected.querySelector('.rennedex-button')) el = selected.querySelector('.rennedex-button');
    const sel = document.getSelection();
    if (!el && sel && sel.rangeCount && inCanvas(st, sel.anchorNode)) el = elementOf(sel.anchorNode);
    if (!el && selected) el = selected.querySelector('h1, h2, h3, h4, h5, h6, p') || selected;
    return el ? px(getComputedStyle(el).fontSize) : 0;
}

export function getComputedFontSizePx(editorId, selector) {
    const r = root(editorId);
    const el = r && r.querySelector(selector);
    return el ? px(getComputedStyle(el).fontSize) : 0;
}

export function getElementWidthPercent(editorId, selector) {
    const r = root(editorId);
    const el = r && r.querySelector(selector);
    const parent = el && el.parentElement;
    if (!parent) return 0;
    const ps = getComputedStyle(parent);
    const inner = parent.clientWidth - px(ps.paddingLeft) - px(ps.paddingRight);
    return inner > 0 ? Math.round(el.offsetWidth / inner * 1000) / 10 : 0;
}

// ── Toolbars over the selected sub-component ────────────────────────────

export function positionFormatToolbars(editorId, subComponentId) {
    const st = state(editorId);
    st.selectedSubId = subComponentId || '';
    const c = canvas(editorId);
    if (!c) return;
    c.querySelectorAll('.rennedex-lp-selected[data-subcomponent-id]').forEach(el => {
        if (el.dataset.subcomponentId !== st.selectedSubId) el.classList.remove('rennedex-lp-selected');
    });
    if (st.selectedSubId) {
        c.querySelectorAll(`[data-subcomponent-id=${q(st.selectedSubId)}]`).forEach(el => el.classList.add('rennedex-lp-selected'));
    }
    placeToolbars(st);
}

// Element toolbars float (position: fixed) just above their sub-component, or below it when
// there is no room above.
function placeToolbars(st) {
    const r = root(st.id);
    const c = canvas(st.id);
    if (!r || !c) return;
    r.querySelectorAll('.rennedex-lp-object-toolbar').forEach(tb => {
        const forId = tb.dataset.toolbarFor || st.selectedSubId;
        const target = forId ? c.querySelector(`[data-subcomponent-id=${q(forId)}]`) : null;
        if (!target) return;
        const tr = target.getBoundingClientRect();
        const top = tr.top - tb.offsetHeight - 6;
        tb.style.position = 'fixed';
        tb.style.left = Math.max(4, tr.left) + 'px';
        tb.style.top = (top < 4 ? tr.bottom + 6 : top) + 'px';
    });
}

// ── Grid column resizing ────────────────────────────────────────────────

export function setupGridResizeHandlers(editorId) {
    const st = state(editorId);
    layoutGridHandles(st);
    if (st.listeners.has('grid')) return;
    listen(st, 'grid', document, 'pointerdown', e => {
        const handle = e.target.closest && e.target.closest('.rennedex-lp-grid-resize-handle');
        const grid = handle && handle.closest('[data-grid-resize]');
        if (!grid || !inCanvas(st, grid) || e.button !== 0) return;
        e.preventDefault();
        e.stopPropagation();
        const index = parseInt(handle.dataset.handleIndex, 10) || 0;
        const cols = gridColumns(grid);
        if (index + 1 >= cols.length) return;
        const total = cols.reduce((a, b) => a + b, 0);
        const scale = grid.offsetWidth ? grid.getBoundingClientRect().width / grid.offsetWidth : 1;
        const originalStyle = grid.getAttribute('style');
        const x0 = e.clientX;
        let pcts = cols.map(w => w / total * 100);
        const move = ev => {
            const dx = (ev.clientX - x0) / scale;
            const pair = cols[index] + cols[index + 1];
            const min = total * 0.05;
            const left = Math.min(pair - min, Math.max(min, cols[index] + dx));
            const next = cols.slice();
            next[index] = left;
            next[index + 1] = pair - left;
            pcts = next.map(w => w / total * 100);
            grid.style.gridTemplateColumns = pcts.map(p => p.toFixed(2) + 'fr').join(' ');
            layoutGridHandles(st);
        };
        const up = () => {
            document.removeEventListener('pointermove', move);
            document.removeEventListener('pointerup', up);
            // Blazor owns the style attribute; the new widths come back with the next render.
            if (originalStyle === null) grid.removeAttribute('style'); else grid.setAttribute('style', originalStyle);
            layoutGridHandles(st);
            const sub = grid.dataset.subcomponentId;
            call(st, 'UpdateGridColumnWidths', sub, pcts.map(p => (Math.round(p * 100) / 100).toString()).join(','));
        };
        document.addEventListener('pointermove', move);
        document.addEventListener('pointerup', up);
    }, true);
}

function gridColumns(grid) {
    return getComputedStyle(grid).gridTemplateColumns.split(/\s+/).map(px).filter(w => w > 0);
}

function layoutGridHandles(st) {
    const c = canvas(st.id);
    if (!c) return;
    c.querySelectorAll('[data-grid-resize]').forEach(grid => {
        const cols = gridColumns(grid);
        const cs = getComputedStyle(grid);
        const gap = px(cs.columnGap);
        grid.querySelectorAll(':scope > .rennedex-lp-grid-resize-handle').forEach(h => {
            const i = parseInt(h.dataset.handleIndex, 10) || 0;
            let x = px(cs.paddingLeft) + px(cs.borderLeftWidth);
            for (let k = 0; k <= i && k < cols.length; k++) x += cols[k];
            h.style.left = (x + gap * i + gap / 2) + 'px';
        });
    });
}

// ── Panel resizing ──────────────────────────────────────────────────────

function initResizer(editorId, group, cls, side) {
    const st = state(editorId);
    unlisten(st, group);
    listen(st, group, document, 'pointerdown', e => {
        const handle = e.target.closest && e.target.closest('.' + cls);
        const r = root(editorId);
        if (!handle || !r || !r.contains(handle) || e.button !== 0) return;
        const panel = side === 'left' ? handle.previousElementSibling : handle.nextElementSibling;
        if (!panel) return;
        e.preventDefault();
        const x0 = e.clientX;
        const w0 = panel.getBoundingClientRect().width;
        const move = ev => {
            const dx = ev.clientX - x0;
            const w = Math.min(window.innerWidth * 0.6, Math.max(160, side === 'left' ? w0 + dx : w0 - dx));
            panel.style.width = w + 'px';
            panel.style.flex = '0 0 ' + w + 'px';
        };
        const up = () => {
            document.removeEventListener('pointermove', move);
            document.removeEventListener('pointerup', up);
            r.classList.remove('rennedex-lp-resizing');
        };
        r.classList.add('rennedex-lp-resizing');
        document.addEventListener('pointermove', move);
        document.addEventListener('pointerup', up);
    });
}

export function initPanelResize(editorId) {
    initResizer(editorId, 'panel', 'rennedex-lp-resizer-right', 'right');
}

export function disposePanelResize(editorId) {
    off(editorId, 'panel');
}

export function initSectionsPanelResize(editorId) {
    initResizer(editorId, 'sections', 'rennedex-lp-resizer-left', 'left');
}

export function disposeSectionsPanelResize(editorId) {
    off(editorId, 'sections');
}

// ── Hover highlight between tree rows and the canvas ────────────────────

export function initSidebarHoverSync(editorId) {
    const st = state(editorId);
    unlisten(st, 'hover');
    listen(st, 'hover', document, 'mouseover', e => {
        const r = root(editorId);
        let id = null;
        if (r && r.contains(e.target)) {
            const row = e.target.closest('[data-tree-id]');
            const el = row ? null : e.target.closest('[data-subcomponent-id], [data-section-id]');
            id = row ? row.dataset.treeId : (el ? (el.dataset.subcomponentId || el.dataset.sectionId) : null);
        }
        if (id === st.hoverId) return;
        st.hoverId = id;
        if (!r) return;
        r.querySelectorAll('.rennedex-lp-hover').forEach(el => el.classList.remove('rennedex-lp-hover'));
        if (id) {
            r.querySelectorAll(`[data-tree-id=${q(id)}], [data-section-id=${q(id)}], [data-subcomponent-id=${q(id)}]`)
                .forEach(el => el.classList.add('rennedex-lp-hover'));
        }
    });
}

// ── Element pickers (CSS editor, menu anchors) ──────────────────────────

function startPicker(st, kind, onPick) {
    stopPicker(st, kind);
    st.picker = kind;
    const r = root(st.id);
    if (r) r.classList.add('rennedex-lp-picking');
    const target = e => (inCanvas(st, e.target) ? elementOf(e.target) : null);
    const hover = el => {
        if (st.pickHover) st.pickHover.classList.remove('rennedex-lp-pick-hover');
        st.pickHover = el;
        if (el) el.classList.add('rennedex-lp-pick-hover');
    };
    listen(st, kind, document, 'mouseover', e => hover(target(e)), true);
    listen(st, kind, document, 'mousedown', e => { if (target(e)) e.preventDefault(); }, true);
    listen(st, kind, document, 'click', e => {
        const el = target(e);
        if (!el) return;
        e.preventDefault();
        e.stopPropagation();
        stopPicker(st, kind);
        onPick(el);
    }, true);
    listen(st, kind, document, 'keydown', e => { if (e.key === 'Escape') stopPicker(st, kind); }, true);
}

function stopPicker(st, kind) {
    if (!st.listeners.has(kind)) return;
    unlisten(st, kind);
    if (st.picker === kind) st.picker = null;
    if (st.pickHover) st.pickHover.classList.remove('rennedex-lp-pick-hover');
    st.pickHover = null;
    const r = root(st.id);
    if (r) r.classList.remove('rennedex-lp-picking');
}

function cssSelectorFor(el) {
    const anchor = subOf(el) || sectionOf(el);
    const attr = anchor.hasAttribute('data-subcomponent-id') ? 'data-subcomponent-id' : 'data-section-id';
    let sel = `[${attr}="${anchor.getAttribute(attr)}"]`;
    if (el === anchor) return sel;
    const field = el.closest('[data-field-key]');
    if (field && field !== anchor && anchor.contains(field)) {
        sel += ` [data-field-key="${field.dataset.fieldKey}"]`;
        if (field === el) return sel;
    }
    const cls = Array.from(el.classList).find(c => !c.startsWith('rennedex-lp-') && /^[A-Za-z_-][\w-]*$/.test(c));
    return sel + ' ' + el.tagName.toLowerCase() + (cls ? '.' + cls : '');
}

export function initCssPicker(editorId) {
    const st = state(editorId);
    startPicker(st, 'cssPicker', el => {
        const sec = sectionOf(el);
        call(st, 'OnCssElementPicked', cssSelectorFor(el), sec ? sec.dataset.sectionId : null);
    });
}

export function disposeCssPicker(editorId) {
    const st = editors.get(editorId);
    if (st) stopPicker(st, 'cssPicker');
}

export function initAnchorPicker(editorId, menuItemId) {
    const st = state(editorId);
    startPicker(st, 'anchorPicker', el => {
        const sec = sectionOf(el);
        const sub = subOf(el);
        const tracked = sub || sec;
        call(st, 'OnMenuAnchorPicked', menuItemId, sec.dataset.sectionId, sub ? sub.dataset.subcomponentId : '',
            tracked.getAttribute('data-tracking-id') || '');
    });
}

export function disposeAnchorPicker(editorId) {
    const st = editors.get(editorId);
    if (st) stopPicker(st, 'anchorPicker');
}

// ── Preview and view: tracking and page lifecycle ───────────────────────
//
// lpPageRuntime is self-contained: exportFullHtml embeds its source in the exported page.
// It calls the page's own functions (defined by its Top JS) when they exist: onPageLoaded(userId),
// onTimeSpentInPage(userId, seconds) every 10 s while the page has focus,
// onPercentageOfPageViewed(userId, percent) at 25/50/75/100, onElementObserved(trackingId, state)
// and observeTracking(userId, trackingId, state) as a [data-tracking-id] enters ('in') or leaves
// ('out') the viewport.

function lpPageRuntime(rootEl, opts) {
    var w = window, offs = [];
    function fn(name) { return typeof w[name] === 'function' ? w[name] : null; }
    function fire(name, args) { var f = fn(name); if (f) { try { f.apply(w, args); } catch (e) { console.error(e); } } }
    function on(t, type, h, o) { t.addEventListener(type, h, o); offs.push(function () { t.removeEventListener(type, h, o); }); }
    var uid = 'anonymous';
    try {
        uid = localStorage.getItem('rennedex-lp-visitor') || '';
        if (!uid) { uid = 'v-' + Date.now().toString(36) + Math.random().toString(36).slice(2, 8); localStorage.setItem('rennedex-lp-visitor', uid); }
    } catch (e) { uid = 'anonymous'; }
    if (opts.lifecycle) {
        fire('onPageLoaded', [uid]);
        var seconds = 0;
        var timer = setInterval(function () {
            if (document.visibilityState === 'visible' && document.hasFocus()) { seconds += 10; fire('onTimeSpentInPage', [uid, seconds]); }
        }, 10000);
        offs.push(function () { clearInterval(timer); });
        var scroller = opts.scroller || null, reached = 0;
        var check = function () {
            var top = scroller ? scroller.scrollTop : (w.scrollY || 0);
            var view = scroller ? scroller.clientHeight : w.innerHeight;
            var full = scroller ? scroller.scrollHeight : document.documentElement.scrollHeight;
            var pct = full > 0 ? (top + view) / full * 100 : 100;
            [25, 50, 75, 100].forEach(function (th) {
                if (pct >= th - 0.5 && reached < th) { reached = th; fire('onPercentageOfPageViewed', [uid, th]); }
            });
        };
        on(scroller || w, 'scroll', check, { passive: true });
        var first = setTimeout(check, 300);
        offs.push(function () { clearTimeout(first); });
    }
    if (opts.observe && typeof IntersectionObserver === 'function') {
        var seen = new WeakMap();
        var io = new IntersectionObserver(function (entries) {
            entries.forEach(function (en) {
                var id = en.target.getAttribute('data-tracking-id');
                var state = en.isIntersecting ? 'in' : 'out';
                var prev = seen.get(en.target);
                seen.set(en.target, state);
                if (!id || prev === state || (!prev && state === 'out')) return;
                fire('onElementObserved', [id, state]);
                fire('observeTracking', [uid, id, state]);
            });
        });
        var watched = new WeakSet();
        var scan = function () {
            rootEl.querySelectorAll('[data-tracking-id]').forEach(function (el) {
                if (el.getAttribute('data-tracking-id') && !watched.has(el)) { watched.add(el); io.observe(el); }
            });
        };
        scan();
        var mo = new MutationObserver(scan);
        mo.observe(rootEl, { childList: true, subtree: true });
        offs.push(function () { io.disconnect(); mo.disconnect(); });
    }
    if (opts.anchors) {
        on(rootEl, 'click', function (e) {
            var a = e.target.closest && e.target.closest('a[href^="#"]');
            var id = a ? decodeURIComponent(a.getAttribute('href').slice(1)) : '';
            if (!id) return;
            var sel = '"' + id.replace(/["\\]/g, '\\$&') + '"';
            var t = rootEl.querySelector('[data-tracking-id=' + sel + ']') || document.getElementById(id)
                || rootEl.querySelector('[data-section-id=' + sel + ']');
            if (!t) return;
            e.preventDefault();
            t.scrollIntoView({ behavior: 'smooth', block: 'start' });
        });
    }
    if (opts.standalone) {
        var overlay = function (slug) { return document.querySelector('.sb-popup-overlay[data-popup-slug="' + slug.replace(/["\\]/g, '\\$&') + '"]'); };
        var close = function (o) { if (o) o.hidden = true; };
        on(document, 'click', function (e) {
            var t = e.target;
            var burger = t.closest('.rennedex-lp-menu-hamburger');
            if (burger) {
                var frame = burger.closest('.rennedex-lp-viewport-frame') || document.querySelector('.rennedex-lp-viewport-frame');
                if (frame) frame.classList.toggle('rennedex-lp-menu-open');
                return;
            }
            var opener = t.closest('[data-popup-target]');
            if (opener) {
                var slug = opener.getAttribute('data-popup-target');
                var o = overlay(slug);
                e.preventDefault();
                if (o) o.hidden = false;
                else if (w.RennedexConsent && w.RennedexConsent.slug === slug) w.RennedexConsent.open();
                return;
            }
            if (t.closest('.sb-popup-close')) { close(t.closest('.sb-popup-overlay')); return; }
            if (t.classList.contains('sb-popup-overlay') && !t.hasAttribute('data-modal')) close(t);
        });
        on(document, 'keydown', function (e) {
            if (e.key === 'Escape') document.querySelectorAll('.sb-popup-overlay').forEach(close);
        });
    }
    return function () { offs.forEach(function (off) { off(); }); };
}

function scrollParent(el) {
    for (let p = el && el.parentElement; p; p = p.parentElement) {
        const oy = getComputedStyle(p).overflowY;
        if (oy === 'auto' || oy === 'scroll') return p;
    }
    return null;
}

function startRuntime(editorId, kind, opts) {
    const st = state(editorId);
    stopRuntime(st, kind);
    const c = canvas(editorId);
    if (!c) return;
    st.runtimes[kind] = lpPageRuntime(c, { ...opts, scroller: scrollParent(c) });
}

function stopRuntime(st, kind) {
    if (st.runtimes[kind]) st.runtimes[kind]();
    delete st.runtimes[kind];
}

export function initObservationTracking(editorId) {
    startRuntime(editorId, 'observe', { observe: true });
}

export function disposeObservationTracking(editorId) {
    const st = editors.get(editorId);
    if (st) stopRuntime(st, 'observe');
}

export function initPageLifecycle(editorId) {
    startRuntime(editorId, 'lifecycle', { lifecycle: true, anchors: true });
}

export function disposePageLifecycle(editorId) {
    const st = editors.get(editorId);
    if (st) stopRuntime(st, 'lifecycle');
}

// ── Scrolling ───────────────────────────────────────────────────────────

export function scrollToSection(editorId, sectionId) {
    const c = canvas(editorId);
    const el = c && c.querySelector(`[data-section-id=${q(sectionId)}]`);
    if (el) el.scrollIntoView({ behavior: 'smooth', block: 'nearest' });
}

export function scrollElement(element, amount) {
    if (element && element.scrollBy) element.scrollBy({ left: amount, behavior: 'smooth' });
}

// ── Code editors ────────────────────────────────────────────────────────

export function getElementInnerHtml(editorId, selector) {
    const c = canvas(editorId);
    const el = c && c.querySelector(selector);
    return el ? cleanClone(el).innerHTML : null;
}

const STYLE_PROPS = {
    Section: ['background-color', 'color', 'padding', 'margin', 'min-height', 'text-align'],
    Text: ['color', 'font-family', 'font-size', 'font-weight', 'line-height', 'text-align', 'width', 'padding', 'margin'],
    Button: ['background-color', 'color', 'font-size', 'padding', 'border', 'border-radius'],
    Image: ['width', 'height', 'object-fit', 'border-radius'],
    Grid: ['gap', 'width', 'padding', 'background-color'],
    default: ['color', 'background-color', 'font-size', 'font-weight', 'padding', 'margin', 'text-align']
};

// A CSS rule for selector built from the element's computed styles (for a Button its
// .rennedex-button, for an Image its img).
export function getElementStyleTemplate(editorId, selector, subType) {
    const c = canvas(editorId);
    let el = c && c.querySelector(selector);
    if (!el) return '';
    let sel = selector;
    if (subType === 'Button' && el.querySelector('.rennedex-button')) { el = el.querySelector('.rennedex-button'); sel += ' .rennedex-button'; }
    if (subType === 'Image' && el.querySelector('img')) { el = el.querySelector('img'); sel += ' img'; }
    const cs = getComputedStyle(el);
    const lines = (STYLE_PROPS[subType] || STYLE_PROPS.default).map(p => `  ${p}: ${cs.getPropertyValue(p)};`);
    return `${sel} {\n${lines.join('\n')}\n}`;
}

function scrollTextarea(ta, offset) {
    const off = Math.max(0, Math.min(offset, ta.value.length));
    const line = ta.value.slice(0, off).split('\n').length - 1;
    const cs = getComputedStyle(ta);
    const lh = px(cs.lineHeight) || px(cs.fontSize) * 1.4 || 18;
    ta.scrollTop = Math.max(0, line * lh - ta.clientHeight / 3);
    try { ta.setSelectionRange(off, off); } catch (e) { /* not focusable yet */ }
    const pre = ta.parentElement && ta.parentElement.querySelector('.rennedex-lp-highlight-pre');
    if (pre) pre.scrollTop = ta.scrollTop;
}

// The editor may be re-created by the render that follows, so the scroll is applied again to a
// new textarea of that class for a short while.
export function scrollEditorToOffset(editorId, className, offset) {
    const st = state(editorId);
    const r = root(editorId);
    const ta = r && r.querySelector('.' + className);
    if (ta) scrollTextarea(ta, offset);
    st.pendingScroll = { cls: className, offset, until: Date.now() + 1500, applied: ta };
}

export function getEditorCursorOffset(editorId, className) {
    const r = root(editorId);
    const ta = r && r.querySelector('.' + className);
    return ta ? ta.selectionStart || 0 : 0;
}

const JS_KEYWORDS = new Set(('async await break case catch class const continue debugger default delete do else '
    + 'export extends false finally for function if import in instanceof let new null of return super switch '
    + 'this throw true try typeof undefined var void while with yield').split(' '));
const JS_TOKENS = /(\/\/[^\n]*|\/\*[\s\S]*?(?:\*\/|$))|('(?:\\.|[^'\\\n])*'?|"(?:\\.|[^"\\\n])*"?|`(?:\\[\s\S]|[^`\\])*`?)|(\b\d+(?:\.\d+)?\b)|([A-Za-z_$][\w$]*)|([{}()[\];,.:?=+\-*/%<>!&|^~])/g;

function highlightJs(code) {
    let out = '';
    let last = 0;
    let m;
    JS_TOKENS.lastIndex = 0;
    while ((m = JS_TOKENS.exec(code))) {
        out += escHtml(code.slice(last, m.index));
        const cls = m[1] ? 'comment' : m[2] ? 'string' : m[3] ? 'number'
            : m[4] ? (JS_KEYWORDS.has(m[4]) ? 'keyword' : '') : 'punctuation';
        out += cls ? `<span class="rennedex-lp-tok-${cls}">${escHtml(m[0])}</span>` : escHtml(m[0]);
        last = JS_TOKENS.lastIndex;
    }
    return out + escHtml(code.slice(last)) + '\n';
}

export function updateJsHighlight(textareaId, highlightId) {
    const ta = document.getElementById(textareaId);
    const hl = document.getElementById(highlightId);
    if (!ta || !hl) return;
    hl.innerHTML = highlightJs(ta.value);
    hl.scrollTop = ta.scrollTop;
    if (ta.dataset.lpHighlight !== highlightId) {
        ta.dataset.lpHighlight = highlightId;
        ta.addEventListener('input', () => {
            const target = document.getElementById(highlightId);
            if (target) { target.innerHTML = highlightJs(ta.value); target.scrollTop = ta.scrollTop; }
        });
    }
}

// ── Browser utilities ───────────────────────────────────────────────────

// Reachable: a same-origin or CORS answer with an ok status, or an opaque answer to a no-cors
// request (a server answered, but its status cannot be read).
export async function validateScriptUrl(url) {
    const probe = async mode => {
        const ctl = new AbortController();
        const timer = setTimeout(() => ctl.abort(), 8000);
        try {
            return await fetch(url, { method: 'GET', mode, cache: 'no-store', signal: ctl.signal });
        } finally {
            clearTimeout(timer);
        }
    };
    try {
        const res = await probe('cors');
        return res.ok;
    } catch (e) {
        try {
            const res = await probe('no-cors');
            return res.type === 'opaque' || res.ok;
        } catch (e2) {
            return false;
        }
    }
}

export async function toggleFullscreen(editorId) {
    const r = root(editorId);
    try {
        if (document.fullscreenElement) { await document.exitFullscreen(); return false; }
        if (r && r.requestFullscreen) { await r.requestFullscreen(); return true; }
    } catch (e) {
        // Refused, e.g. without a recent user gesture.
    }
    return !!document.fullscreenElement;
}

export function confirmDialog(message) {
    return window.confirm(message);
}

export function showAlert(message) {
    window.alert(message);
}

// Returns { bytes: Uint8Array, mime } (byte[] and string on the .NET side); throws when the
// fetch fails, so the caller shows its message.
export async function fetchUrlAsBytes(url) {
    const res = await fetch(url);
    if (!res.ok) throw new Error('HTTP ' + res.status);
    const buf = await res.arrayBuffer();
    const mime = (res.headers.get('content-type') || 'image/png').split(';')[0].trim();
    return { bytes: new Uint8Array(buf), mime };
}

export function getImageNaturalDimensions(url) {
    return new Promise(resolve => {
        const img = new Image();
        const timer = setTimeout(() => resolve({ width: 0, height: 0 }), 10000);
        img.onload = () => { clearTimeout(timer); resolve({ width: img.naturalWidth, height: img.naturalHeight }); };
        img.onerror = () => { clearTimeout(timer); resolve({ width: 0, height: 0 }); };
        img.src = url;
    });
}

// Resolves once the browser has painted the render that was queued before this call.
export function waitForRender() {
    return new Promise(resolve => requestAnimationFrame(() => requestAnimationFrame(() => setTimeout(resolve, 30))));
}

// ── Capture and export ──────────────────────────────────────────────────

export function capturePopupContent(editorId) {
    const c = canvas(editorId);
    if (!c) return null;
    const content = c.querySelector('.rennedex-lp-page-content') || c;
    return cleanClone(content).innerHTML;
}

// Rules of the library's stylesheets naming a class the exported page uses (with their
// @media/@container wrappers), the theme variables and the keyframes those rules animate with.
function collectRuntimeCss(used) {
    const out = [];
    const frames = [];
    const wanted = sel => (sel.match(/\.[\w-]+/g) || []).some(c => used.has(c.slice(1)))
        || (/^\s*(:root|html|body)\s*$/.test(sel));
    const walk = (rules, wrap) => {
        for (const rule of Array.from(rules || [])) {
            if (rule.styleSheet) walk(safeRules(rule.styleSheet), wrap);
            else if (rule.selectorText !== undefined) {
                if (wanted(rule.selectorText) && (rule.selectorText.includes('.') || rule.cssText.includes('--isa-'))) out.push(wrap(rule.cssText));
            } else if (rule.cssRules && rule.conditionText !== undefined) {
                const head = rule.cssText.slice(0, rule.cssText.indexOf('{')).trim();
                walk(rule.cssRules, text => wrap(`${head} { ${text} }`));
            } else if (rule.type === CSSRule.KEYFRAMES_RULE) frames.push(rule);
        }
    };
    for (const sheet of Array.from(document.styleSheets)) {
        if (sheet.href && !/\/_content\/Rennedex\.|rennedex|\.styles\.css/i.test(sheet.href)) continue;
        if (sheet.ownerNode && sheet.ownerNode.closest && sheet.ownerNode.closest('.rennedex-lp-designer')) continue;
        walk(safeRules(sheet), text => text);
    }
    const css = out.join('\n');
    return css + '\n' + frames.filter(f => css.includes(f.name)).map(f => f.cssText).join('\n');
}

function safeRules(sheet) {
    try { return sheet.cssRules; } catch (e) { return []; }
}

function inlineScript(code) {
    return '<script>\n' + String(code || '').replace(/<\/script/gi, '<\\/script') + '\n</script>';
}

function scriptTag(entry) {
    const s = String(entry || '').trim();
    if (!s) return '';
    return /^<script/i.test(s) ? s : `<script src="${escHtml(s)}"></script>`;
}

function popupHtml(p) {
    const header = p.hideHeader ? ''
        : `<div class="sb-popup-header"><span>${escHtml(p.title)}</span><button type="button" class="sb-popup-close" aria-label="Close">×</button></div>`;
    return `<div class="sb-popup-overlay${p.isModal ? ' sb-popup-modal-backdrop' : ''}" data-popup-slug="${escHtml(p.slug)}"${p.isModal ? ' data-modal' : ''} hidden>`
        + `<div class="sb-popup-modal rennedex-lp-preview" role="dialog" aria-label="${escHtml(p.title)}" style="${escHtml(p.modalStyle)}">`
        + header + `<div class="sb-popup-body">${p.content || ''}</div>`
        + (p.hideHeader ? '<button type="button" class="sb-popup-close sb-popup-close-floating" aria-label="Close">×</button>' : '')
        + '</div></div>';
}

const EXPORT_CSS = `body { margin: 0; font-family: system-ui, -apple-system, "Segoe UI", Roboto, sans-serif; }
.sb-popup-overlay { position: fixed; inset: 0; z-index: 1000; display: flex; align-items: center; justify-content: center; pointer-events: none; }
.sb-popup-overlay[hidden] { display: none; }
.sb-popup-overlay.sb-popup-modal-backdrop { background: rgba(0, 0, 0, 0.45); pointer-events: auto; }
.sb-popup-modal { position: relative; background: #fff; color: #212529; box-shadow: 0 10px 40px rgba(0, 0, 0, 0.3); pointer-events: auto; box-sizing: border-box; }
.sb-popup-header { display: flex; justify-content: space-between; align-items: center; padding: 0.5rem 0.75rem; border-bottom: 1px solid #dee2e6; font-weight: 600; }
.sb-popup-close { border: 0; background: none; font-size: 1.4rem; line-height: 1; cursor: pointer; }
.sb-popup-close-floating { position: absolute; top: 0.25rem; right: 0.5rem; }`;

// A standalone page: the canvas without editor chrome, the library's content CSS, the theme and
// page CSS, header/Top/Bottom scripts, the popups as modals and the GDPR runtime.
export function exportFullHtml(editorId, title, globalCss, themeCss, scripts, popupSnapshots, remoteGdprUrl) {
    const c = canvas(editorId);
    if (!c) return null;
    const page = cleanClone(c);
    page.style.removeProperty('min-height');
    const s = scripts || {};
    const popups = popupSnapshots || [];
    const modals = popups.filter(p => !(p.isGdpr && p.gdpr)).map(popupHtml).join('\n');
    const holder = document.createElement('template');
    holder.innerHTML = modals;
    const used = new Set();
    [page, ...page.querySelectorAll('[class]'), ...holder.content.querySelectorAll('[class]')]
        .forEach(el => el.classList.forEach(c => used.add(c)));
    const gdpr = remoteGdprUrl
        ? `<script src="${escHtml(remoteGdprUrl)}" defer></script>`
        : popups.filter(p => p.isGdpr && p.gdpr).map(p => inlineScript(buildGdprModule(p, themeCss))).join('\n');
    const runtime = `(${lpPageRuntime.toString()})(document.body, { lifecycle: true, observe: true, anchors: true, standalone: true });`;
    return '<!DOCTYPE html>\n<html lang="en">\n<head>\n<meta charset="utf-8">\n'
        + '<meta name="viewport" content="width=device-width, initial-scale=1">\n'
        + `<title>${escHtml(title || 'Page')}</title>\n`
        + `<style>\n${EXPORT_CSS}\n${collectRuntimeCss(used)}\n</style>\n`
        + (themeCss ? `<style>\n${themeCss}\n</style>\n` : '')
        + (globalCss ? `<style>\n${globalCss}\n</style>\n` : '')
        + (s.headerScripts || []).map(scriptTag).filter(Boolean).join('\n') + '\n'
        + (s.topJs ? inlineScript(s.topJs) + '\n' : '')
        + '</head>\n<body>\n'
        + page.outerHTML + '\n'
        + modals + '\n'
        + gdpr + '\n'
        + inlineScript(runtime) + '\n'
        + (s.bottomJs ? inlineScript(s.bottomJs) + '\n' : '')
        + '</body>\n</html>\n';
}

// ── GDPR consent module ─────────────────────────────────────────────────
//
// lpGdprRuntime is self-contained; buildGdprModule returns its source with the popup snapshot
// baked in. Consent ({ necessary, functional, analytics, marketing, timestamp }) is kept in
// localStorage under the storage key and announced with the consent event on window;
// window.RennedexConsent offers get(), has(category) and open(). Scripts written as
// <script type="text/plain" data-consent-category="analytics"> run once their category is allowed.
// With an external provider and its config id the provider's script tag is injected in place of
// the banner; its address can be overridden with window.RennedexGdprProviderUrls[provider]
// ({id} and {region} are filled in).

function lpGdprRuntime(cfg) {
    var w = window, d = document, g = cfg.gdpr || {};
    var key = g.storageKey || 'rennedex-consent-v1';
    var eventName = g.consentEventName || 'rennedex-consent-changed';
    var categories = g.categories || [];
    var PROVIDERS = {
        OneTrust: { src: 'https://cdn.cookielaw.org/scripttemplates/otSDKStub.js', attrs: { 'data-domain-script': '{id}' } },
        CookieBot: { src: 'https://consent.cookiebot.com/uc.js', attrs: { 'data-cbid': '{id}', 'data-blockingmode': 'auto' } },
        CookieInformation: { src: 'https://policy.app.cookieinformation.com/uc.js', attrs: { 'data-culture': '{region}', 'data-site-id': '{id}' } },
        Ecomply: { src: '', attrs: { 'data-site-id': '{id}' } },
        TrustArc: { src: 'https://consent.trustarc.com/notice?domain={id}&c=teconsent&js=nj&noticeType=bb', attrs: {} },
        HubSpot: { src: 'https://js.hs-scripts.com/{id}.js', attrs: { id: 'hs-script-loader' } }
    };
    function fill(text) {
        return String(text).replace('{id}', encodeURIComponent(g.providerConfigId || '')).replace('{region}', encodeURIComponent(g.providerRegion || 'EN'));
    }
    function esc(t) { return String(t == null ? '' : t).replace(/[&<>"]/g, function (c) { return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]; }); }
    function read() { try { return JSON.parse(localStorage.getItem(key) || 'null'); } catch (e) { return null; } }
    var consent = read();
    var api = w.RennedexConsent = {
        slug: cfg.slug,
        get: function () { return consent; },
        has: function (cat) { return !!(consent && consent[cat]); },
        open: function () { show(); }
    };
    var provider = g.externalProvider || 'None';
    if (provider !== 'None' && PROVIDERS[provider] && g.providerConfigId) {
        var def = PROVIDERS[provider];
        var src = (w.RennedexGdprProviderUrls || {})[provider] || def.src;
        if (src) {
            var tag = d.createElement('script');
            tag.src = fill(src);
            tag.async = true;
            Object.keys(def.attrs).forEach(function (a) { tag.setAttribute(a, fill(def.attrs[a])); });
            (d.head || d.documentElement).appendChild(tag);
        }
        api.open = function () { };
        return;
    }
    var style = d.createElement('style');
    style.textContent = (cfg.themeCss || '') + '\n'
        + '.rdx-gdpr { position: fixed; z-index: 2147483000; background: var(--isa-color-bg, #fff); color: var(--isa-color-text, #212529); box-shadow: 0 4px 24px rgba(0,0,0,.25); padding: 1rem; box-sizing: border-box; font: 14px/1.45 system-ui, sans-serif; max-height: 90vh; overflow: auto; }\n'
        + '.rdx-gdpr-bottombanner { left: 0; right: 0; bottom: 0; } .rdx-gdpr-topbanner { left: 0; right: 0; top: 0; }\n'
        + '.rdx-gdpr-bottomleftcorner { left: 1rem; bottom: 1rem; max-width: 380px; border-radius: 8px; } .rdx-gdpr-bottomrightcorner { right: 1rem; bottom: 1rem; max-width: 380px; border-radius: 8px; }\n'
        + '.rdx-gdpr-centermodal { left: 50%; top: 50%; transform: translate(-50%, -50%); width: min(560px, 94vw); border-radius: 8px; }\n'
        + '.rdx-gdpr-backdrop { position: fixed; inset: 0; background: rgba(0,0,0,.45); z-index: 2147482999; }\n'
        + '.rdx-gdpr-title { font-weight: 600; font-size: 1.1em; margin-bottom: .5rem; } .rdx-gdpr-frameworks { margin: .5rem 0; display: flex; gap: .5rem; flex-wrap: wrap; }\n'
        + '.rdx-gdpr-badge { border: 1px solid currentColor; border-radius: 999px; padding: .1rem .6rem; font-size: .8em; color: inherit; }\n'
        + '.rdx-gdpr-cat { display: block; margin: .4rem 0; } .rdx-gdpr-cat small { display: block; opacity: .75; margin-left: 1.5rem; }\n'
        + '.rdx-gdpr-actions { display: flex; flex-wrap: wrap; gap: .5rem; justify-content: flex-end; margin-top: .75rem; }\n'
        + '.rdx-gdpr-actions button { padding: .45rem 1rem; border-radius: 4px; border: 1px solid var(--isa-color-primary, #0d6efd); background: transparent; color: inherit; cursor: pointer; }\n'
        + '.rdx-gdpr-actions button[data-act="accept"], .rdx-gdpr-actions button[data-act="save"] { background: var(--isa-color-primary, #0d6efd); color: #fff; }\n'
        + '.rdx-gdpr-revisit { position: fixed; left: 1rem; bottom: 1rem; z-index: 2147482998; border-radius: 999px; border: 1px solid #ccc; background: #fff; padding: .4rem .7rem; cursor: pointer; }';
    (d.head || d.documentElement).appendChild(style);
    var box = null, backdrop = null, revisit = null;
    function activate() {
        d.querySelectorAll('script[type="text/plain"][data-consent-category]').forEach(function (s) {
            if (!api.has(s.getAttribute('data-consent-category'))) return;
            var run = d.createElement('script');
            Array.prototype.forEach.call(s.attributes, function (a) { if (a.name !== 'type') run.setAttribute(a.name, a.value); });
            run.text = s.text;
            s.replaceWith(run);
        });
    }
    function announce() {
        activate();
        w.dispatchEvent(new CustomEvent(eventName, { detail: consent }));
    }
    function decide(choice) {
        consent = { timestamp: new Date().toISOString() };
        categories.forEach(function (c) { consent[c.key] = c.locked ? true : choice(c); });
        consent.necessary = true;
        try { localStorage.setItem(key, JSON.stringify(consent)); } catch (e) { /* private mode */ }
        hide();
        announce();
    }
    function hide() {
        if (box) box.remove();
        if (backdrop) backdrop.remove();
        box = backdrop = null;
        if (g.showRevisitButton && !revisit) {
            revisit = d.createElement('button');
            revisit.type = 'button';
            revisit.className = 'rdx-gdpr-revisit';
            revisit.title = cfg.title || 'Cookie settings';
            revisit.textContent = '🍪';
            revisit.addEventListener('click', show);
            d.body.appendChild(revisit);
        }
    }
    function show() {
        if (box) return;
        var loc = String(g.renderLocation || 'BottomBanner').toLowerCase();
        box = d.createElement('div');
        box.className = 'rdx-gdpr rdx-gdpr-' + loc;
        box.setAttribute('role', 'dialog');
        box.setAttribute('aria-label', cfg.title || 'Cookie consent');
        var cats = categories.map(function (c) {
            var on = consent ? !!consent[c.key] : !!c.defaultEnabled;
            return '<label class="rdx-gdpr-cat"><input type="checkbox" data-cat="' + esc(c.key) + '"' + (on || c.locked ? ' checked' : '') + (c.locked ? ' disabled' : '') + '> <b>' + esc(c.label) + '</b><small>' + esc(c.description) + '</small></label>';
        }).join('');
        var badges = (g.frameworks || []).map(function (f) {
            return f.policyUrl ? '<a class="rdx-gdpr-badge" href="' + esc(f.policyUrl) + '" target="_blank" rel="noopener">' + esc(f.label) + '</a>'
                : '<span class="rdx-gdpr-badge">' + esc(f.label) + '</span>';
        }).join('');
        box.innerHTML = (cfg.hideHeader || !cfg.title ? '' : '<div class="rdx-gdpr-title">' + esc(cfg.title) + '</div>')
            + '<div class="rdx-gdpr-content">' + (cfg.content || '') + '</div>'
            + (badges ? '<div class="rdx-gdpr-frameworks">' + badges + '</div>' : '')
            + '<div class="rdx-gdpr-cats" hidden>' + cats + '</div>'
            + '<div class="rdx-gdpr-actions">'
            + '<button type="button" data-act="reject">' + esc(g.rejectAllLabel || 'Reject all') + '</button>'
            + '<button type="button" data-act="customize">' + esc(g.customizeLabel || 'Customize') + '</button>'
            + '<button type="button" data-act="save" hidden>' + esc(g.savePreferencesLabel || 'Save preferences') + '</button>'
            + '<button type="button" data-act="accept">' + esc(g.acceptAllLabel || 'Accept all') + '</button></div>';
        box.addEventListener('click', function (e) {
            var act = e.target.closest('[data-act]');
            if (!act) return;
            var name = act.getAttribute('data-act');
            if (name === 'accept') decide(function () { return true; });
            else if (name === 'reject') decide(function () { return false; });
            else if (name === 'customize') {
                box.querySelector('.rdx-gdpr-cats').hidden = false;
                box.querySelector('[data-act="save"]').hidden = false;
                act.hidden = true;
            } else if (name === 'save') {
                decide(function (c) { var i = box.querySelector('input[data-cat="' + c.key + '"]'); return !!(i && i.checked); });
            }
        });
        if (loc === 'centermodal') { backdrop = d.createElement('div'); backdrop.className = 'rdx-gdpr-backdrop'; d.body.appendChild(backdrop); }
        d.body.appendChild(box);
        if (revisit) { revisit.remove(); revisit = null; }
    }
    function start() {
        if (consent) { hide(); announce(); } else show();
    }
    if (d.body) start(); else d.addEventListener('DOMContentLoaded', start);
}

// A JavaScript file that shows the GDPR popup's consent banner on any page it is included in.
export function buildGdprModule(snapshot, themeCss) {
    if (!snapshot) return '';
    const cfg = {
        slug: snapshot.slug || '',
        title: snapshot.title || '',
        hideHeader: !!snapshot.hideHeader,
        content: snapshot.content || '',
        gdpr: snapshot.gdpr || {},
        themeCss: themeCss || ''
    };
    return '/* Rennedex GDPR consent module, generated by RennedexLandingPage. */\n'
        + `(${lpGdprRuntime.toString()})(${JSON.stringify(cfg).replace(/</g, '\\u003c')});\n`;
}

// ── Downloads ───────────────────────────────────────────────────────────

export function downloadHtml(html, fileName) {
    saveBlob(new Blob([html], { type: 'text/html;charset=utf-8' }), fileName);
}

export function downloadText(text, fileName, mime) {
    saveBlob(new Blob([text], { type: mime || 'text/plain;charset=utf-8' }), fileName);
}

export function downloadIsal(json, fileName) {
    saveBlob(new Blob([json], { type: 'application/json;charset=utf-8' }), fileName);
}

export function downloadBytesBase64(base64, fileName, mime) {
    const bin = atob(base64 || '');
    const bytes = new Uint8Array(bin.length);
    for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    saveBlob(new Blob([bytes], { type: mime || 'application/octet-stream' }), fileName);
}
