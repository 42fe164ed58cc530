// rennedexMapOfflineStorage.js: offline map tiles for RennedexMapOfflineStorage.
//
// Owns the IndexedDB database `rennedex-map-offline`: store `tiles` (key
// `${providerUrl}|${z}/${x}/${y}`, value the tile Blob) and store `areas` (area records, key id).
// In selection mode the user drags a rectangle on the map; releasing it calls
// OnSelectionCompleteJs. startDownload fetches every tile of an area into `tiles` and reports
// through OnDownloadProgressJs.
// Exports: init, enterSelectionMode, exitSelectionMode, clearSelectionOverlay, calculateTileInfo,
// saveAreaMetadata, startDownload, loadAreas, removeArea, getStorageUsed, dispose, getStoredTile
// (used by rennedexMap.js to show stored tiles).

import * as L from '../lib/leaflet/leaflet-src.esm.js';

const DB_NAME = 'rennedex-map-offline';
const AVERAGE_TILE_BYTES = 20 * 1024;
const CONCURRENCY = 4;
const PROGRESS_INTERVAL_MS = 250;
const MIN_SELECTION_PX = 5;
const MAX_LAT = 85.0511287798;

const instances = new Map();
let dbPromise = null;

// ---------------- IndexedDB ----------------

function openDb() {
    if (!dbPromise) {
        dbPromise = new Promise((resolve, reject) => {
            const req = indexedDB.open(DB_NAME, 1);
            req.onupgradeneeded = () => {
                const db = req.result;
                if (!db.objectStoreNames.contains('tiles')) db.createObjectStore('tiles');
                if (!db.objectStoreNames.contains('areas')) db.createObjectStore('areas', { keyPath: 'id' });
            };
            req.onsuccess = () => resolve(req.result);
            req.onerror = () => reject(req.error);
        });
        dbPromise.catch(() => { dbPromise = null; });
    }
    return dbPromise;
}

// Runs fn(store) in one transaction; resolves with the result of the request fn returns once the
// transaction has committed.
async function run(storeName, mode, fn) {
    const db = await openDb();
    return new Promise((resolve, reject) => {
        const tx = db.transaction(storeName, mode);
        const req = fn(tx.objectStore(storeName));
        tx.oncomplete = () => resolve(req ? req.result : undefined);
        tx.onerror = () => reject(tx.error);
        tx.onabort = () => reject(tx.error);
    });
}

function tileKey(providerUrl, z, x, y) {
    return `${providerUrl}|${z}/${x}/${y}`;
}

export async function getStoredTile(providerUrl, z, x, y) {
    try {
        const blob = await run('tiles', 'readonly', s => s.get(tileKey(providerUrl, z, x, y)));
        return blob || null;
    } catch {
        return null;
    }
}

// ---------------- Tile maths ----------------

function clamp(v, min, max) {
    return Math.min(max, Math.max(min, v));
}

function tileX(lng, z) {
    const n = 2 ** z;
    return clamp(Math.floor((clamp(lng, -180, 180) + 180) / 360 * n), 0, n - 1);
}

function tileY(lat, z) {
    const n = 2 ** z;
    const r = clamp(lat, -MAX_LAT, MAX_LAT) * Math.PI / 180;
    return clamp(Math.floor((1 - Math.log(Math.tan(r) + 1 / Math.cos(r)) / Math.PI) / 2 * n), 0, n - 1);
}

// One { z, x0, x1, y0, y1 } per zoom level; y0 is the northern row.
function tileRanges(bounds, minZoom, maxZoom) {
    const ranges = [];
    for (let z = minZoom; z <= maxZoom; z++) {
        ranges.push({ z, x0: tileX(bounds.west, z), x1: tileX(bounds.east, z),
            y0: tileY(bounds.north, z), y1: tileY(bounds.south, z) });
    }
    return ranges;
}

function tileList(bounds, minZoom, maxZoom) {
    const list = [];
    for (const r of tileRanges(bounds, minZoom, maxZoom)) {
        for (let x = r.x0; x <= r.x1; x++) {
            for (let y = r.y0; y <= r.y1; y++) list.push([r.z, x, y]);
        }
    }
    return list;
}

export function calculateTileInfo(bounds, minZoom, maxZoom) {
    let count = 0;
    for (const r of tileRanges(bounds, minZoom, maxZoom)) count += (r.x1 - r.x0 + 1) * (r.y1 - r.y0 + 1);
    return { count, estimatedBytes: count * AVERAGE_TILE_BYTES };
}

function tileUrl(inst, z, x, y) {
    const sub = (inst.subdomains && inst.subdomains[0]) || 'a';
    return inst.providerUrl
        .replace('{s}', sub).replace('{z}', z).replace('{x}', x).replace('{y}', y).replace('{r}', '');
}

// ---------------- Instances and selection ----------------

export function init(containerId, dotNetRef, mapModule, config) {
    dispose(containerId);
    const cfg = config || {};
    instances.set(containerId, {
        dotNetRef,
        mapModule,
        providerUrl: cfg.providerUrl || '',
        subdomains: cfg.subdomains || [],
        strokeColor: cfg.selectionStrokeColor || '#1976d2',
        fillColor: cfg.selectionFillColor || 'rgba(25,118,210,0.15)',
        selecting: false, start: null, rect: null, handlers: null, disposed: false
    });
}

function mapOf(inst, containerId) {
    return inst.mapModule && inst.mapModule.getMap ? inst.mapModule.getMap(containerId) : null;
}

export function enterSelectionMode(containerId) {
    const inst = instances.get(containerId);
    const map = inst && mapOf(inst, containerId);
    if (!map || inst.selecting) return;
    clearSelectionOverlay(containerId);
    const el = map.getContainer();

    const down = e => {
        if (e.button !== 0) return;
        // Keeps Leaflet from seeing the press (no pan, no compatibility mouse events).
        e.preventDefault();
        e.stopPropagation();
        el.setPointerCapture(e.pointerId);
        inst.start = map.mouseEventToContainerPoint(e);
    };
    const move = e => {
        if (!inst.start) return;
        e.stopPropagation();
        const bounds = L.latLngBounds(map.containerPointToLatLng(inst.start),
            map.containerPointToLatLng(map.mouseEventToContainerPoint(e)));
        if (inst.rect) {
            inst.rect.setBounds(bounds);
        } else {
            inst.rect = L.rectangle(bounds, {
                color: inst.strokeColor, weight: 2, fillColor: inst.fillColor, fillOpacity: 1, interactive: false
            }).addTo(map);
        }
    };
    const up = e => {
        if (!inst.start) return;
        e.stopPropagation();
        const a = inst.start, b = map.mouseEventToContainerPoint(e);
        inst.start = null;
        const rx = Math.min(a.x, b.x), ry = Math.min(a.y, b.y);
        const rw = Math.abs(a.x - b.x), rh = Math.abs(a.y - b.y);
        if (rw < MIN_SELECTION_PX || rh < MIN_SELECTION_PX) {
            clearSelectionOverlay(containerId);
            return;
        }
        const bounds = L.latLngBounds(map.containerPointToLatLng(a), map.containerPointToLatLng(b));
        if (inst.rect) inst.rect.setBounds(bounds);
        // The click that follows this release must not reach the map either.
        setTimeout(() => stopSelecting(inst, map), 0);
        inst.dotNetRef.invokeMethodAsync('OnSelectionCompleteJs',
            bounds.getSouth(), bounds.getWest(), bounds.getNorth(), bounds.getEast(),
            Math.round(map.getZoom()), rx, ry, rw, rh).catch(() => { });
    };
    const click = e => e.stopPropagation();

    inst.handlers = { pointerdown: down, pointermove: move, pointerup: up, click };
    for (const [type, fn] of Object.entries(inst.handlers)) el.addEventListener(type, fn, true);
    el.style.cursor = 'crosshair';
    el.style.touchAction = 'none';
    map.dragging.disable();
    inst.selecting = true;
}

function stopSelecting(inst, map) {
    if (!inst.selecting) return;
    inst.selecting = false;
    inst.start = null;
    const handlers = inst.handlers;
    inst.handlers = null;
    if (!map) return;
    const el = map.getContainer();
    for (const [type, fn] of Object.entries(handlers)) el.removeEventListener(type, fn, true);
    el.style.cursor = '';
    el.style.touchAction = '';
    map.dragging.enable();
}

// Leaves selection mode and removes the rectangle (the C# calls this for Cancel as well).
export function exitSelectionMode(containerId) {
    const inst = instances.get(containerId);
    if (!inst) return;
    stopSelecting(inst, mapOf(inst, containerId));
    clearSelectionOverlay(containerId);
}

export function clearSelectionOverlay(containerId) {
    const inst = instances.get(containerId);
    if (!inst || !inst.rect) return;
    inst.rect.remove();
    inst.rect = null;
}

// ---------------- Areas ----------------

export async function saveAreaMetadata(area) {
    await run('areas', 'readwrite', s => s.put(area));
}

export async function loadAreas() {
    const areas = await run('areas', 'readonly', s => s.getAll());
    return (areas || []).sort((a, b) => a.createdAt - b.createdAt);
}

// Deletes the area and every tile of it that no other saved area covers.
export async function removeArea(areaId) {
    const areas = await loadAreas();
    const area = areas.find(a => a.id === areaId);
    if (!area) return;
    const keep = new Set();
    for (const other of areas) {
        if (other.id === areaId) continue;
        for (const [z, x, y] of tileList(other.bounds, other.minZoom, other.maxZoom)) {
            keep.add(tileKey(other.providerUrl, z, x, y));
        }
    }
    const keys = tileList(area.bounds, area.minZoom, area.maxZoom)
        .map(([z, x, y]) => tileKey(area.providerUrl, z, x, y))
        .filter(k => !keep.has(k));
    const db = await openDb();
    await new Promise((resolve, reject) => {
        const tx = db.transaction(['areas', 'tiles'], 'readwrite');
        tx.objectStore('areas').delete(areaId);
        const tiles = tx.objectStore('tiles');
        for (const k of keys) tiles.delete(k);
        tx.oncomplete = resolve;
        tx.onerror = () => reject(tx.error);
        tx.onabort = () => reject(tx.error);
    });
}

// Bytes of all stored tile Blobs.
export async function getStorageUsed() {
    const db = await openDb();
    return new Promise((resolve, reject) => {
        let total = 0;
        const req = db.transaction('tiles', 'readonly').objectStore('tiles').openCursor();
        req.onsuccess = () => {
            const cursor = req.result;
            if (!cursor) { resolve(total); return; }
            total += (cursor.value && cursor.value.size) || 0;
            cursor.continue();
        };
        req.onerror = () => reject(req.error);
    });
}

// ---------------- Download ----------------

export async function startDownload(containerId, areaId, bounds, minZoom, maxZoom) {
    const inst = instances.get(containerId);
    if (!inst) return { downloaded: 0, bytesStored: 0, complete: false };
    const list = tileList(bounds, minZoom, maxZoom);
    const total = list.length;
    let next = 0, done = 0, stored = 0, bytes = 0, failed = 0, lastReport = 0;

    const worker = async () => {
        while (next < total && !inst.disposed) {
            const [z, x, y] = list[next++];
            try {
                const res = await fetch(tileUrl(inst, z, x, y));
                if (!res.ok) throw new Error(`HTTP ${res.status}`);
                const blob = await res.blob();
                await run('tiles', 'readwrite', s => s.put(blob, tileKey(inst.providerUrl, z, x, y)));
                stored++;
                bytes += blob.size;
            } catch {
                failed++;
            }
            done++;
            if (Date.now() - lastReport >= PROGRESS_INTERVAL_MS && done < total) {
                lastReport = Date.now();
                inst.dotNetRef.invokeMethodAsync('OnDownloadProgressJs', areaId, done, total, false, null)
                    .catch(() => { });
            }
        }
    };
    await Promise.all(Array.from({ length: CONCURRENCY }, worker));

    const complete = stored === total;
    const error = complete ? null
        : inst.disposed ? 'Download stopped'
        : `${failed} of ${total} tiles could not be downloaded`;

    // The record is updated before the final report, because the C# reloads the list on it.
    try {
        const area = await run('areas', 'readonly', s => s.get(areaId));
        if (area) await saveAreaMetadata({ ...area, bytesStored: bytes, downloadComplete: complete });
    } catch { }
    if (!inst.disposed) {
        try {
            await inst.dotNetRef.invokeMethodAsync('OnDownloadProgressJs', areaId, done, total, complete, error);
        } catch { }
    }
    return { downloaded: stored, bytesStored: bytes, complete };
}

export function dispose(containerId) {
    const inst = instances.get(containerId);
    if (!inst) return;
    try { exitSelectionMode(containerId); } catch { } // the map may already be gone
    inst.disposed = true;
    instances.delete(containerId);
}
