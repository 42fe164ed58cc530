// rennedexMapDatapoints.js: time-stamped data points on a RennedexMap, for RennedexMapDatapoints.
//
// Each plugin draws its points (circle, square or triangle; shapeSize is the radius in pixels), and
// optionally a line joining them in time order, on one canvas in a map pane above the shapes and
// below the markers. The canvas is redrawn on every pan, zoom and resize. Points outside the time
// filter are hidden. With a playhead, the points and line after its time are faded and the point
// at it is ringed.
// Exports: init, enableInteraction, setData, updateOptions, setPlayhead, setTimeFilter,
// onViewChanged, dispose. Calls .NET: OnDatapointHover(index, x, y) with the point's centre in
// pixels from the map box's top-left, OnDatapointHoverEnd(), OnDatapointClicked(index). Indexes
// are positions in the array given to setData (the component's Data order).

import * as L from '../lib/leaflet/leaflet-src.esm.js';
import { getMap } from './rennedexMap.js';

const PANE = 'rennedexDatapoints';
const FADED = 0.25;
const instances = new Map();

// opts: { shape, shapeSize, color, connect, lineColor, lineOpacity, lineWeight }
export function init(mapId, pluginId, dotNetRef, opts) {
    dispose(pluginId);
    const inst = {
        mapId, dotNetRef, opts: { ...opts }, points: [], playhead: null, start: null, end: null,
        map: null, canvas: null, container: null, drawn: [], hover: -1, down: null, frame: 0, listeners: []
    };
    instances.set(pluginId, inst);
    scheduleDraw(inst);
}

// Hover and click are read from the map container's own mouse events, since the canvas lets
// every event through to the map.
export function enableInteraction(pluginId) {
    const inst = instances.get(pluginId);
    if (!inst || inst.container || !attach(inst)) return;
    const el = inst.container = inst.map.getContainer();
    const pos = e => inst.map.mouseEventToContainerPoint(e);
    const onUi = e => e.target.closest && e.target.closest('.leaflet-marker-pane, .leaflet-popup-pane, .leaflet-control-container');
    listen(inst, el, 'mousemove', e => {
        const p = pos(e);
        setHover(inst, e.buttons || onUi(e) ? null : hit(inst, p.x, p.y));
    });
    listen(inst, el, 'mouseleave', () => setHover(inst, null));
    listen(inst, el, 'mousedown', e => { inst.down = pos(e); });
    // Capture phase, so a click on a point is stopped before Leaflet reports it as a map click.
    listen(inst, el, 'click', e => {
        if (!inst.down || onUi(e)) return;
        const p = pos(e);
        if (Math.abs(p.x - inst.down.x) + Math.abs(p.y - inst.down.y) > 4) return; // the end of a drag
        const s = hit(inst, p.x, p.y);
        if (!s) return;
        e.stopPropagation();
        call(inst, 'OnDatapointClicked', s.i);
    });
    inst.onMoveStart = () => setHover(inst, null);
    inst.map.on('movestart zoomstart', inst.onMoveStart);
}

// points: [{ lat, lng, time (ms), color | null }]
export function setData(pluginId, points) {
    const inst = instances.get(pluginId);
    if (!inst) return;
    inst.points = points || [];
    scheduleDraw(inst);
}

export function updateOptions(pluginId, opts) {
    const inst = instances.get(pluginId);
    if (!inst) return;
    Object.assign(inst.opts, opts);
    scheduleDraw(inst);
}

// ms: the time of the point the timeline slider is on, or null to remove the playhead.
export function setPlayhead(pluginId, ms) {
    const inst = instances.get(pluginId);
    if (!inst) return;
    inst.playhead = ms ?? null;
    scheduleDraw(inst);
}

// Both ends are inclusive, as in the component's timeline. A new filter puts the component's
// slider back on its last point, so the playhead is removed here as well.
export function setTimeFilter(pluginId, startMs, endMs) {
    const inst = instances.get(pluginId);
    if (!inst) return;
    inst.start = startMs ?? null;
    inst.end = endMs ?? null;
    inst.playhead = null;
    scheduleDraw(inst);
}

// state: the map's getInstanceState; the canvas reads the view from Leaflet itself.
export function onViewChanged(pluginId, state) {
    const inst = instances.get(pluginId);
    if (inst) scheduleDraw(inst);
}

export function dispose(pluginId) {
    const inst = instances.get(pluginId);
    if (!inst) return;
    instances.delete(pluginId);
    if (inst.frame) cancelAnimationFrame(inst.frame);
    for (const [el, type, fn] of inst.listeners) el.removeEventListener(type, fn, true);
    if (inst.container) inst.container.style.cursor = '';
    if (inst.map) {
        inst.map.off('move zoomend resize viewreset', inst.onMove);
        if (inst.onMoveStart) inst.map.off('movestart zoomstart', inst.onMoveStart);
    }
    if (inst.canvas) inst.canvas.remove();
}

function listen(inst, el, type, fn) {
    el.addEventListener(type, fn, true);
    inst.listeners.push([el, type, fn]);
}

function call(inst, method, ...args) {
    // A disposed component rejects the call; there is nothing left to tell.
    inst.dotNetRef.invokeMethodAsync(method, ...args).catch(() => { });
}

// The map may not be registered yet when init runs; every later call tries again.
function attach(inst) {
    if (inst.map) return true;
    const map = getMap(inst.mapId);
    if (!map) return false;
    inst.map = map;
    let pane = map.getPane(PANE);
    if (!pane) {
        pane = map.createPane(PANE);
        pane.style.zIndex = 450;
    }
    // leaflet-zoom-hide hides the canvas during the zoom animation; it is redrawn on zoomend.
    inst.canvas = L.DomUtil.create('canvas', 'leaflet-zoom-hide', pane);
    inst.canvas.style.pointerEvents = 'none';
    inst.onMove = () => scheduleDraw(inst);
    map.on('move zoomend resize viewreset', inst.onMove);
    return true;
}

function scheduleDraw(inst) {
    if (inst.frame || !attach(inst)) return;
    inst.frame = requestAnimationFrame(() => {
        inst.frame = 0;
        draw(inst);
    });
}

function visible(inst, p) {
    return (inst.start === null || p.time >= inst.start) && (inst.end === null || p.time <= inst.end);
}

function draw(inst) {
    const { map, canvas, opts } = inst;
    if (!map._loaded) return;
    const size = map.getSize();
    const ratio = window.devicePixelRatio || 1;
    // The pane moves with the map while it is dragged, so the canvas is put back over the container.
    L.DomUtil.setPosition(canvas, map.containerPointToLayerPoint([0, 0]));
    canvas.style.width = size.x + 'px';
    canvas.style.height = size.y + 'px';
    canvas.width = Math.round(size.x * ratio);
    canvas.height = Math.round(size.y * ratio);
    const ctx = canvas.getContext('2d');
    ctx.setTransform(ratio, 0, 0, ratio, 0, 0);

    // The shown points in time order with their container positions; the past ones come first.
    const shown = [];
    inst.points.forEach((p, i) => {
        if (!visible(inst, p)) return;
        const pt = map.latLngToContainerPoint([p.lat, p.lng]);
        const past = inst.playhead === null || p.time <= inst.playhead;
        shown.push({ i, x: pt.x, y: pt.y, time: p.time, color: p.color || opts.color, past });
    });
    shown.sort((a, b) => a.time - b.time);
    inst.drawn = shown;
    if (inst.hover >= 0 && !shown.some(s => s.i === inst.hover)) setHover(inst, null);

    const cut = shown.filter(s => s.past).length;
    if (opts.connect) {
        line(ctx, shown.slice(0, cut), opts, opts.lineOpacity);
        line(ctx, shown.slice(Math.max(0, cut - 1)), opts, opts.lineOpacity * FADED);
    }
    const r = opts.shapeSize || 6;
    ctx.lineWidth = 1;
    ctx.strokeStyle = '#fff';
    for (const s of shown) {
        ctx.globalAlpha = s.past ? 1 : FADED;
        ctx.fillStyle = s.color;
        shapePath(ctx, opts.shape, s.x, s.y, r);
        ctx.fill();
        ctx.stroke();
    }
    if (inst.playhead !== null && cut > 0) {
        const s = shown[cut - 1];
        ctx.globalAlpha = 1;
        ctx.fillStyle = s.color;
        ctx.strokeStyle = '#222';
        ctx.lineWidth = 2;
        shapePath(ctx, opts.shape, s.x, s.y, r + 3);
        ctx.fill();
        ctx.stroke();
    }
    ctx.globalAlpha = 1;
}

function line(ctx, pts, opts, alpha) {
    if (pts.length < 2) return;
    ctx.globalAlpha = alpha;
    ctx.strokeStyle = opts.lineColor;
    ctx.lineWidth = opts.lineWeight;
    ctx.lineJoin = 'round';
    ctx.beginPath();
    pts.forEach((s, k) => (k ? ctx.lineTo(s.x, s.y) : ctx.moveTo(s.x, s.y)));
    ctx.stroke();
}

function shapePath(ctx, shape, x, y, r) {
    ctx.beginPath();
    if (shape === 'square') {
        ctx.rect(x - r, y - r, 2 * r, 2 * r);
    } else if (shape === 'triangle') {
        ctx.moveTo(x, y - r);
        ctx.lineTo(x + r * 0.866, y + r / 2);
        ctx.lineTo(x - r * 0.866, y + r / 2);
        ctx.closePath();
    } else {
        ctx.arc(x, y, r, 0, 2 * Math.PI);
    }
}

// The nearest shown point within a few pixels of the shape, or null.
function hit(inst, x, y) {
    const reach = Math.max(inst.opts.shapeSize || 6, 4) + 3;
    let best = null;
    let bestD = reach * reach;
    for (const s of inst.drawn) {
        const d = (s.x - x) ** 2 + (s.y - y) ** 2;
        if (d <= bestD) { bestD = d; best = s; }
    }
    return best;
}

// .NET is told only when the hovered point changes.
function setHover(inst, s) {
    const index = s ? s.i : -1;
    if (index === inst.hover) return;
    inst.hover = index;
    if (inst.container) inst.container.style.cursor = s ? 'pointer' : '';
    if (s) call(inst, 'OnDatapointHover', s.i, s.x, s.y);
    else call(inst, 'OnDatapointHoverEnd');
}
