// rennedexImageEditorTools.js: raster tools, liquify, layer masks and animated preset layers of
// RennedexImageEditor. rennedexImageEditor.js re-exports everything here, so the C# imports only
// that module.
//
// Exports:
//   raster:  flattenImage, mergeLayers, flattenLayerToImage, applyEraserToLayer, cloneStampPaint,
//            fillSelectionWithColor, contentAwareFill, copyRegionToImage, clipObjectWithPolygon,
//            booleanShapeOperation, magicWandSelect, getPixelColor, renderGradientToImage,
//            applyImageAnalysis
//   liquify: liquifyInit, liquifyBrush, liquifyReset, liquifyApply
//   masks:   createMask, paintToMask, paintShapeToMask, renderGradientToMask, transformMaskBitmap,
//            shiftMask, renderMaskThumbnail
//   presets: initPresetLayer, updatePresetLayer, destroyPresetLayer, disposeAllPresetLayers,
//            playPresetLayer, freezePresetLayer, setPresetLayerTime, setPresetLayerOpacity,
//            setPresetLayerVisibility, getPresetAutoPlayTime, setPresetContentImage
//
// Pixels live in `images` (id -> canvas) of the main module; masks are images too (white = shown).
// Points may arrive as {x, y}, {X, Y} or [x, y]; all coordinates are canvas pixels. New images get
// ids made here unless the C# passes one.

import * as editor from './rennedexImageEditor.js';
import { images, newCanvas, drawObjects, compositeLayers, canvasToBase64 } from './rennedexImageEditor.js';
import { drawBackgroundStyle, mulberry32 } from './elements/background.js';

// ── Small helpers ───────────────────────────────────────────────────────

// The picture on the main canvas. renderBatch also draws the grid and selection marks there; if
// the main module offers pictureOf(canvas) (the composite without them), that is used instead.
function picture(canvas) {
    return (typeof editor.pictureOf === 'function' && editor.pictureOf(canvas)) || canvas;
}

let idCounter = 0;

function newId(prefix) {
    idCounter++;
    return `${prefix}-${Date.now().toString(36)}-${idCounter}-${Math.random().toString(36).slice(2, 8)}`;
}

function num(v, d) {
    const n = Number(v);
    return v === null || v === undefined || v === '' || Number.isNaN(n) ? d : n;
}

function clamp(v, lo, hi) {
    return v < lo ? lo : v > hi ? hi : v;
}

function ctx2d(c) {
    return c.getContext('2d', { willReadFrequently: true });
}

function pt(p) {
    if (p === null || p === undefined) return null;
    let x, y;
    if (Array.isArray(p)) { x = p[0]; y = p[1]; }
    else { x = p.x ?? p.X ?? p.item1 ?? p.Item1; y = p.y ?? p.Y ?? p.item2 ?? p.Item2; }
    x = Number(x); y = Number(y);
    return Number.isFinite(x) && Number.isFinite(y) ? { x, y } : null;
}

// A point list: [{x, y}…], [[x, y]…] or a flat [x0, y0, x1, y1…]. Invalid points are dropped.
function points(list) {
    if (!Array.isArray(list)) return [];
    if (list.length && typeof list[0] === 'number') {
        const out = [];
        for (let i = 0; i + 1 < list.length; i += 2) out.push({ x: list[i], y: list[i + 1] });
        return out;
    }
    return list.map(pt).filter(Boolean);
}

function polygon(list) {
    const p = points(list);
    return p.length >= 3 ? p : null;
}

function tracePolygon(ctx, poly) {
    ctx.beginPath();
    ctx.moveTo(poly[0].x, poly[0].y);
    for (let i = 1; i < poly.length; i++) ctx.lineTo(poly[i].x, poly[i].y);
    ctx.closePath();
}

function renderObjects(objects, w, h) {
    const c = newCanvas(w, h);
    drawObjects(ctx2d(c), objects || []);
    return c;
}

function copyCanvas(src, w, h) {
    const c = newCanvas(w ?? src.width, h ?? src.height);
    ctx2d(c).drawImage(src, 0, 0, c.width, c.height);
    return c;
}

const colorCache = new Map();
let colorCtx = null;

// Any CSS colour as [r, g, b, a], each 0-255.
function rgba(css) {
    const key = String(css ?? '');
    let v = colorCache.get(key);
    if (v) return v;
    if (!colorCtx) colorCtx = ctx2d(newCanvas(1, 1));
    colorCtx.clearRect(0, 0, 1, 1);
    colorCtx.fillStyle = '#000';
    colorCtx.fillStyle = key;
    colorCtx.fillRect(0, 0, 1, 1);
    const d = colorCtx.getImageData(0, 0, 1, 1).data;
    v = [d[0], d[1], d[2], d[3]];
    if (colorCache.size > 200) colorCache.clear();
    colorCache.set(key, v);
    return v;
}

function hex2(v) {
    return clamp(Math.round(v), 0, 255).toString(16).padStart(2, '0');
}

// Bounding box of the non-transparent pixels, or null.
function opaqueBounds(c) {
    const w = c.width, h = c.height;
    const d = ctx2d(c).getImageData(0, 0, w, h).data;
    let minX = w, minY = h, maxX = -1, maxY = -1;
    for (let y = 0; y < h; y++) {
        const row = y * w * 4;
        for (let x = 0; x < w; x++) {
            if (d[row + x * 4 + 3]) {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                maxY = y;
            }
        }
    }
    return maxX < 0 ? null : { x: minX, y: minY, width: maxX - minX + 1, height: maxY - minY + 1 };
}

// Crops to the visible pixels and stores the result: the shape of the C# ClipResult, or null.
function storeTrimmed(c, prefix) {
    const b = opaqueBounds(c);
    if (!b) return null;
    const out = newCanvas(b.width, b.height);
    out.getContext('2d').drawImage(c, -b.x, -b.y);
    const imageId = newId(prefix);
    images.set(imageId, out);
    return { imageId, x: b.x, y: b.y, width: b.width, height: b.height, sourceWidth: b.width, sourceHeight: b.height };
}

// ── Brush strokes ───────────────────────────────────────────────────────

// Alpha at u (0 = edge of the hard core, 1 = brush edge) for each falloff curve.
const FALLOFF = {
    linear: u => 1 - u,
    'ease-in': u => 1 - u * u,
    'ease-out': u => (1 - u) * (1 - u),
    'ease-in-out': u => 1 - u * u * (3 - 2 * u),
    gaussian: u => Math.exp(-4.5 * u * u) * (1 - u)
};

function brushStamp(color, r, hard, curve) {
    const size = Math.ceil(r * 2) + 2, c = newCanvas(size, size), ctx = c.getContext('2d');
    const [cr, cg, cb, ca] = rgba(color), f = FALLOFF[curve] || FALLOFF.linear;
    const g = ctx.createRadialGradient(size / 2, size / 2, 0, size / 2, size / 2, r);
    g.addColorStop(0, `rgba(${cr},${cg},${cb},${ca / 255})`);
    const steps = 8;
    for (let i = 0; i <= steps; i++) {
        const u = i / steps, stop = hard + (1 - hard) * u;
        g.addColorStop(stop, `rgba(${cr},${cg},${cb},${(ca / 255) * clamp(f(u), 0, 1)})`);
    }
    ctx.fillStyle = g;
    ctx.fillRect(0, 0, size, size);
    return c;
}

// A round stroke through pts; hardness 0-100 (100 = crisp edge), diameter in pixels.
function strokeBrush(ctx, pts, color, diameter, hardness, curve) {
    if (!pts.length) return;
    const r = Math.max(0.5, num(diameter, 1) / 2);
    const hard = clamp(num(hardness, 100), 0, 100) / 100;
    if (hard >= 0.99) {
        ctx.fillStyle = ctx.strokeStyle = color;
        ctx.lineWidth = r * 2;
        ctx.lineCap = ctx.lineJoin = 'round';
        ctx.beginPath();
        if (pts.length === 1) {
            ctx.arc(pts[0].x, pts[0].y, r, 0, Math.PI * 2);
            ctx.fill();
            return;
        }
        ctx.moveTo(pts[0].x, pts[0].y);
        for (let i = 1; i < pts.length; i++) ctx.lineTo(pts[i].x, pts[i].y);
        ctx.stroke();
        return;
    }
    const stamp = brushStamp(color, r, hard, curve), half = stamp.width / 2;
    const step = Math.max(1, r * 0.25);
    ctx.drawImage(stamp, pts[0].x - half, pts[0].y - half);
    for (let i = 1; i < pts.length; i++) {
        const a = pts[i - 1], b = pts[i], dist = Math.hypot(b.x - a.x, b.y - a.y);
        const n = Math.max(1, Math.ceil(dist / step));
        for (let k = 1; k <= n; k++) {
            const t = k / n;
            ctx.drawImage(stamp, a.x + (b.x - a.x) * t - half, a.y + (b.y - a.y) * t - half);
        }
    }
}

// ── Raster: flatten, merge, erase, clone, fill ──────────────────────────

// The composited picture as shown on the main canvas, as a new image.
export function flattenImage(canvas, w, h) {
    if (!canvas) return null;
    const id = newId('flat');
    images.set(id, copyCanvas(picture(canvas), w, h));
    return id;
}

export function mergeLayers(canvas, layers, w, h, background) {
    if (!Array.isArray(layers) || !layers.length) return null;
    const c = newCanvas(w, h);
    compositeLayers(ctx2d(c), layers, c.width, c.height, background || 'transparent');
    const id = newId('merged');
    images.set(id, c);
    return id;
}

// The objects drawn on one canvas-sized image, as a PNG data URL.
export function flattenLayerToImage(canvas, objects, w, h) {
    return renderObjects(objects, w, h).toDataURL('image/png');
}

// Erases along pts (radius is used as the stroke width, like the overlay preview) and returns
// the rest of the layer as one image: {x, y, width, height, imageId}, or null when nothing is left.
export function applyEraserToLayer(objects, pts, radius, w, h, feather) {
    const c = renderObjects(objects, w, h);
    const p = points(pts);
    if (p.length) {
        const stroke = newCanvas(c.width, c.height);
        strokeBrush(stroke.getContext('2d'), p, '#ffffff', num(radius, 10), 100 - num(feather, 0), 'linear');
        const ctx = c.getContext('2d');
        ctx.globalCompositeOperation = 'destination-out';
        ctx.drawImage(stroke, 0, 0);
        ctx.globalCompositeOperation = 'source-over';
    }
    const r = storeTrimmed(c, 'erased');
    return r ? { x: r.x, y: r.y, width: r.width, height: r.height, imageId: r.imageId } : null;
}

// Copies pixels from src (at point + offset) onto dst along pts, in one pass so opacity does not
// build up. Points are image pixels. Returns the PNG base64 of dst before the change, or null.
export function cloneStampPaint(canvas, srcId, dstId, pts, offX, offY, size, hardness, opacity, falloff) {
    const dst = images.get(dstId), src = images.get(srcId) || dst;
    const p = points(pts);
    if (!dst || !p.length) return null;
    const before = canvasToBase64(dst);
    const w = dst.width, h = dst.height;
    const mask = newCanvas(w, h);
    strokeBrush(mask.getContext('2d'), p, '#ffffff', Math.max(1, num(size, 10)), num(hardness, 100), falloff);
    const patch = newCanvas(w, h), pctx = patch.getContext('2d');
    pctx.drawImage(src, -num(offX, 0), -num(offY, 0));
    pctx.globalCompositeOperation = 'destination-in';
    pctx.drawImage(mask, 0, 0);
    const ctx = dst.getContext('2d');
    ctx.save();
    ctx.globalAlpha = clamp(num(opacity, 1), 0, 1);
    ctx.drawImage(patch, 0, 0);
    ctx.restore();
    return before;
}

// Fills the polygon (image pixels; the whole image without one) with color. Returns the PNG
// base64 of the image before the fill, or null when the image is missing.
export function fillSelectionWithColor(canvas, imageId, color, poly) {
    const img = images.get(imageId);
    if (!img) return null;
    const before = canvasToBase64(img);
    const ctx = img.getContext('2d'), pg = polygon(poly);
    ctx.save();
    ctx.fillStyle = color || '#ffffff';
    if (pg) { tracePolygon(ctx, pg); ctx.fill(); }
    else ctx.fillRect(0, 0, img.width, img.height);
    ctx.restore();
    return before;
}

// Pixels inside the polygon as an alpha mask (1 byte a pixel, 1 = inside).
function polygonMask(poly, w, h) {
    const m = newCanvas(w, h), mctx = ctx2d(m);
    mctx.fillStyle = '#fff';
    tracePolygon(mctx, poly);
    mctx.fill();
    const d = mctx.getImageData(0, 0, w, h).data, out = new Uint8Array(w * h);
    for (let i = 0; i < out.length; i++) out[i] = d[i * 4 + 3] >= 128 ? 1 : 0;
    return out;
}

// Renders the objects, fills the polygon from the surrounding pixels (grown in from the border,
// then smoothed) and stores the result under resultId.
export function contentAwareFill(canvas, objects, poly, w, h, resultId) {
    const pg = polygon(poly);
    if (!pg || !resultId) return false;
    const c = renderObjects(objects, w, h), W = c.width, H = c.height;
    const inside = polygonMask(pg, W, H);
    let x0 = W, y0 = H, x1 = -1, y1 = -1;
    for (let y = 0; y < H; y++) for (let x = 0; x < W; x++) {
        if (inside[y * W + x]) { x0 = Math.min(x0, x); x1 = Math.max(x1, x); y0 = Math.min(y0, y); y1 = y; }
    }
    if (x1 < 0) return false;
    x0 = Math.max(0, x0 - 1); y0 = Math.max(0, y0 - 1); x1 = Math.min(W - 1, x1 + 1); y1 = Math.min(H - 1, y1 + 1);
    const bw = x1 - x0 + 1, bh = y1 - y0 + 1;
    const ctx = ctx2d(c), id = ctx.getImageData(x0, y0, bw, bh), d = id.data;
    // Premultiplied float copy, so transparent neighbours do not darken the fill.
    const v = new Float32Array(bw * bh * 4), known = new Uint8Array(bw * bh), region = [];
    for (let y = 0; y < bh; y++) for (let x = 0; x < bw; x++) {
        const i = y * bw + x, a = d[i * 4 + 3] / 255;
        v[i * 4] = d[i * 4] * a; v[i * 4 + 1] = d[i * 4 + 1] * a; v[i * 4 + 2] = d[i * 4 + 2] * a; v[i * 4 + 3] = d[i * 4 + 3];
        if (inside[(y + y0) * W + x + x0]) region.push(i); else known[i] = 1;
    }
    const nb = (i, fn) => {
        const x = i % bw, y = (i - x) / bw;
        for (let dy = -1; dy <= 1; dy++) for (let dx = -1; dx <= 1; dx++) {
            if (!dx && !dy) continue;
            const nx = x + dx, ny = y + dy;
            if (nx >= 0 && ny >= 0 && nx < bw && ny < bh) fn(ny * bw + nx);
        }
    };
    // Grow inward ring by ring: each pixel takes the mean of its already known neighbours.
    const queued = new Uint8Array(bw * bh);
    let front = region.filter(i => { let k = false; nb(i, j => { if (known[j]) k = true; }); return k; });
    if (!front.length) return false;
    front.forEach(i => { queued[i] = 1; });
    while (front.length) {
        for (const i of front) {
            let n = 0, r = 0, g = 0, b = 0, a = 0;
            nb(i, j => { if (known[j]) { n++; r += v[j * 4]; g += v[j * 4 + 1]; b += v[j * 4 + 2]; a += v[j * 4 + 3]; } });
            if (n) { v[i * 4] = r / n; v[i * 4 + 1] = g / n; v[i * 4 + 2] = b / n; v[i * 4 + 3] = a / n; }
        }
        const next = [];
        for (const i of front) known[i] = 1;
        for (const i of front) nb(i, j => { if (!known[j] && !queued[j]) { queued[j] = 1; next.push(j); } });
        front = next;
    }
    // Smooth the grown pixels with the border held fixed.
    for (let it = 0; it < 40; it++) {
        for (const i of region) {
            const x = i % bw, y = (i - x) / bw;
            const l = x > 0 ? i - 1 : i, rr = x < bw - 1 ? i + 1 : i, u = y > 0 ? i - bw : i, dn = y < bh - 1 ? i + bw : i;
            for (let k = 0; k < 4; k++) v[i * 4 + k] = (v[l * 4 + k] + v[rr * 4 + k] + v[u * 4 + k] + v[dn * 4 + k]) / 4;
        }
    }
    for (const i of region) {
        const a = v[i * 4 + 3], f = a > 0 ? 255 / a : 0;
        d[i * 4] = v[i * 4] * f; d[i * 4 + 1] = v[i * 4 + 1] * f; d[i * 4 + 2] = v[i * 4 + 2] * f; d[i * 4 + 3] = a;
    }
    ctx.putImageData(id, x0, y0);
    images.set(resultId, c);
    return true;
}

// The main canvas pixels inside the polygon as a new image: {imageId, x, y, width, height} (ints).
export function copyRegionToImage(canvas, poly, w, h) {
    const pg = polygon(poly);
    if (!canvas || !pg) return null;
    const W = num(w, canvas.width), H = num(h, canvas.height);
    const bx = clamp(Math.floor(Math.min(...pg.map(p => p.x))), 0, W), by = clamp(Math.floor(Math.min(...pg.map(p => p.y))), 0, H);
    const ex = clamp(Math.ceil(Math.max(...pg.map(p => p.x))), 0, W), ey = clamp(Math.ceil(Math.max(...pg.map(p => p.y))), 0, H);
    if (ex - bx < 1 || ey - by < 1) return null;
    const c = newCanvas(ex - bx, ey - by), ctx = c.getContext('2d');
    ctx.translate(-bx, -by);
    tracePolygon(ctx, pg);
    ctx.clip();
    ctx.drawImage(picture(canvas), 0, 0, W, H);
    const imageId = newId('copy');
    images.set(imageId, c);
    return { imageId, x: bx, y: by, width: ex - bx, height: ey - by };
}

// The object with the polygon cut out, as an image (ClipResult), or null when nothing is left.
export function clipObjectWithPolygon(obj, poly, w, h) {
    const c = renderObjects([obj], w, h), pg = polygon(poly);
    if (pg) {
        const ctx = c.getContext('2d');
        ctx.globalCompositeOperation = 'destination-out';
        tracePolygon(ctx, pg);
        ctx.fill();
        ctx.globalCompositeOperation = 'source-over';
    }
    return storeTrimmed(c, 'clip');
}

const BOOLEAN_OPS = { union: 'source-over', difference: 'destination-out', intersection: 'destination-in', exclusion: 'xor' };

// Two shapes combined as pixels (the first keeps its colours): ClipResult, or null when empty.
export function booleanShapeOperation(o1, o2, op, w, h) {
    const a = renderObjects([o1], w, h), b = renderObjects([o2], w, h);
    const ctx = a.getContext('2d');
    ctx.globalCompositeOperation = BOOLEAN_OPS[String(op || '').toLowerCase()] || 'source-over';
    ctx.drawImage(b, 0, 0);
    ctx.globalCompositeOperation = 'source-over';
    return storeTrimmed(a, 'bool');
}

// ── Magic wand ──────────────────────────────────────────────────────────

// Outer outline of the pixels with label === id, along pixel edges (inside on the right).
function traceOutline(label, w, h, id, start) {
    const inn = (x, y) => x >= 0 && y >= 0 && x < w && y < h && label[y * w + x] === id;
    const sx = start % w, sy = (start - sx) / w;
    const out = [];
    let x = sx, y = sy, dir = 0, guard = 4 * (w + 1) * (h + 1); // dir: 0 right, 1 down, 2 left, 3 up
    do {
        const c = (inn(x - 1, y - 1) ? 1 : 0) | (inn(x, y - 1) ? 2 : 0) | (inn(x - 1, y) ? 4 : 0) | (inn(x, y) ? 8 : 0);
        let nd;
        switch (c) {
            case 1: case 3: case 11: nd = 2; break;
            case 2: case 10: case 14: nd = 3; break;
            case 4: case 5: case 7: nd = 1; break;
            case 8: case 12: case 13: nd = 0; break;
            case 6: nd = dir === 0 ? 1 : 3; break;
            case 9: nd = dir === 3 ? 0 : 2; break;
            default: return out;
        }
        if (nd !== dir || !out.length) out.push([x, y]);
        dir = nd;
        if (dir === 0) x++; else if (dir === 1) y++; else if (dir === 2) x--; else y--;
    } while ((x !== sx || y !== sy) && --guard > 0);
    return out;
}

// Ramer-Douglas-Peucker on a closed outline.
function simplify(pts, eps) {
    if (pts.length < 8) return pts;
    const keep = new Uint8Array(pts.length);
    keep[0] = keep[pts.length - 1] = 1;
    const stack = [[0, pts.length - 1]];
    while (stack.length) {
        const [a, b] = stack.pop();
        const [ax, ay] = pts[a], [bx, by] = pts[b], dx = bx - ax, dy = by - ay, len = Math.hypot(dx, dy) || 1;
        let best = -1, bd = eps;
        for (let i = a + 1; i < b; i++) {
            const dd = Math.abs(dy * pts[i][0] - dx * pts[i][1] + bx * ay - by * ax) / len;
            if (dd > bd) { bd = dd; best = i; }
        }
        if (best > 0) { keep[best] = 1; stack.push([a, best], [best, b]); }
    }
    return pts.filter((_, i) => keep[i]);
}

// Pixels within tol (RGB distance, 0-441) of the clicked one: touching it when contiguous, else
// anywhere. Returns one polygon [[x, y]…]; separate areas are joined by zero-width bridges.
export function magicWandSelect(canvas, x, y, tol, contiguous) {
    if (!canvas) return [];
    canvas = picture(canvas);
    const w = canvas.width, h = canvas.height;
    const px = Math.floor(num(x, 0)), py = Math.floor(num(y, 0));
    if (px < 0 || py < 0 || px >= w || py >= h) return [];
    const d = ctx2d(canvas).getImageData(0, 0, w, h).data;
    const s = (py * w + px) * 4, t2 = num(tol, 32) ** 2;
    const sr = d[s], sg = d[s + 1], sb = d[s + 2], sa = d[s + 3];
    const match = new Uint8Array(w * h);
    for (let i = 0; i < match.length; i++) {
        const k = i * 4, dr = d[k] - sr, dg = d[k + 1] - sg, db = d[k + 2] - sb, da = d[k + 3] - sa;
        match[i] = dr * dr + dg * dg + db * db + da * da <= t2 ? 1 : 0;
    }
    // Label 4-connected areas (only the clicked one when contiguous).
    const label = new Int32Array(w * h), areas = [];
    const fill = (seed, id) => {
        const stack = [seed];
        label[seed] = id;
        let n = 0;
        while (stack.length) {
            const i = stack.pop(), cx = i % w;
            n++;
            if (cx > 0 && match[i - 1] && !label[i - 1]) { label[i - 1] = id; stack.push(i - 1); }
            if (cx < w - 1 && match[i + 1] && !label[i + 1]) { label[i + 1] = id; stack.push(i + 1); }
            if (i >= w && match[i - w] && !label[i - w]) { label[i - w] = id; stack.push(i - w); }
            if (i + w < w * h && match[i + w] && !label[i + w]) { label[i + w] = id; stack.push(i + w); }
        }
        return n;
    };
    const seed = py * w + px;
    areas.push({ id: 1, size: fill(seed, 1) });
    if (!contiguous) {
        let next = 2;
        for (let i = 0; i < match.length; i++) if (match[i] && !label[i]) { areas.push({ id: next, size: fill(i, next) }); next++; }
    }
    // Start of each area: its first pixel in raster order.
    const first = new Map();
    for (let i = 0; i < label.length; i++) if (label[i] && !first.has(label[i])) first.set(label[i], i);
    const minSize = Math.max(4, (w * h) / 20000);
    const keep = areas.filter(a => a.id === 1 || a.size >= minSize).sort((a, b) => b.size - a.size).slice(0, 200);
    const result = [];
    let anchor = null;
    for (const a of keep) {
        const outline = simplify(traceOutline(label, w, h, a.id, first.get(a.id)), 0.7);
        if (outline.length < 3) continue;
        if (!anchor) { anchor = outline[0]; result.push(...outline, outline[0]); continue; }
        result.push(...outline, outline[0], anchor);
    }
    return result;
}

// Colour of one main-canvas pixel as #rrggbb.
export function getPixelColor(canvas, x, y) {
    if (!canvas) return null;
    canvas = picture(canvas);
    const px = clamp(Math.floor(num(x, 0)), 0, canvas.width - 1), py = clamp(Math.floor(num(y, 0)), 0, canvas.height - 1);
    const d = ctx2d(canvas).getImageData(px, py, 1, 1).data;
    return '#' + hex2(d[0]) + hex2(d[1]) + hex2(d[2]);
}

// ── Gradients ───────────────────────────────────────────────────────────

// A w×h canvas with the gradient from fg (at x1,y1) to bg (at x2,y2). Types: linear, radial,
// angled, reflected, diamond. gray draws the luminance (for masks).
function gradientCanvas(w, h, x1, y1, x2, y2, fg, bg, type, gray) {
    const c = newCanvas(w, h), W = c.width, H = c.height, ctx = ctx2d(c);
    const id = ctx.createImageData(W, H), d = id.data;
    const A = rgba(fg), B = rgba(bg);
    const dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy || 1, len = Math.sqrt(len2), a0 = Math.atan2(dy, dx);
    const kind = String(type || 'linear').toLowerCase();
    for (let y = 0; y < H; y++) {
        for (let x = 0; x < W; x++) {
            const px = x + 0.5 - x1, py = y + 0.5 - y1;
            let t;
            if (kind === 'radial') t = Math.sqrt(px * px + py * py) / len;
            else if (kind === 'angled') { t = (Math.atan2(py, px) - a0) / (2 * Math.PI); t -= Math.floor(t); }
            else if (kind === 'reflected') t = Math.abs((px * dx + py * dy) / len2);
            else if (kind === 'diamond') t = (Math.abs(px * dx + py * dy) + Math.abs(py * dx - px * dy)) / len2;
            else t = (px * dx + py * dy) / len2;
            t = clamp(t, 0, 1);
            const k = (y * W + x) * 4;
            let r = A[0] + (B[0] - A[0]) * t, g = A[1] + (B[1] - A[1]) * t, b = A[2] + (B[2] - A[2]) * t;
            if (gray) r = g = b = r * 0.299 + g * 0.587 + b * 0.114;
            d[k] = r; d[k + 1] = g; d[k + 2] = b;
            d[k + 3] = gray ? 255 : A[3] + (B[3] - A[3]) * t;
        }
    }
    ctx.putImageData(id, 0, 0);
    return c;
}

// A new canvas-sized image under id, clipped to clipPoly when one is given.
export function renderGradientToImage(id, x1, y1, x2, y2, fg, bg, type, w, h, clipPoly) {
    const g = gradientCanvas(w, h, num(x1, 0), num(y1, 0), num(x2, 1), num(y2, 0), fg, bg, type, false);
    const pg = polygon(clipPoly);
    if (!pg) { images.set(id, g); return; }
    const c = newCanvas(g.width, g.height), ctx = c.getContext('2d');
    tracePolygon(ctx, pg);
    ctx.clip();
    ctx.drawImage(g, 0, 0);
    images.set(id, c);
}

// ── Image analysis (edge detection) ─────────────────────────────────────

function grayOf(d, n) {
    const g = new Float32Array(n);
    for (let i = 0; i < n; i++) {
        const a = d[i * 4 + 3] / 255;
        g[i] = (d[i * 4] * 0.299 + d[i * 4 + 1] * 0.587 + d[i * 4 + 2] * 0.114) * a;
    }
    return g;
}

function gaussianBlur(src, w, h, sigma) {
    if (!(sigma > 0.05)) return src;
    const r = Math.ceil(sigma * 3), k = [];
    let sum = 0;
    for (let i = -r; i <= r; i++) { const v = Math.exp(-(i * i) / (2 * sigma * sigma)); k.push(v); sum += v; }
    for (let i = 0; i < k.length; i++) k[i] /= sum;
    const tmp = new Float32Array(w * h), out = new Float32Array(w * h);
    for (let y = 0; y < h; y++) for (let x = 0; x < w; x++) {
        let s = 0;
        for (let i = -r; i <= r; i++) s += src[y * w + clamp(x + i, 0, w - 1)] * k[i + r];
        tmp[y * w + x] = s;
    }
    for (let y = 0; y < h; y++) for (let x = 0; x < w; x++) {
        let s = 0;
        for (let i = -r; i <= r; i++) s += tmp[clamp(y + i, 0, h - 1) * w + x] * k[i + r];
        out[y * w + x] = s;
    }
    return out;
}

// Sobel gradient: magnitude scaled so the strongest edge is 255 (thresholds are relative, as in
// RennedexImageAnalysis), and gx/gy for the direction.
function sobel(g, w, h) {
    const mag = new Float32Array(w * h), gx = new Float32Array(w * h), gy = new Float32Array(w * h);
    let max = 0;
    for (let y = 1; y < h - 1; y++) for (let x = 1; x < w - 1; x++) {
        const i = y * w + x;
        const a = g[i - w - 1], b = g[i - w], c = g[i - w + 1], dd = g[i - 1], f = g[i + 1], p = g[i + w - 1], q = g[i + w], r = g[i + w + 1];
        const sx = c + 2 * f + r - a - 2 * dd - p, sy = p + 2 * q + r - a - 2 * b - c;
        gx[i] = sx; gy[i] = sy;
        mag[i] = Math.hypot(sx, sy);
        if (mag[i] > max) max = mag[i];
    }
    if (max > 0) for (let i = 0; i < mag.length; i++) mag[i] = mag[i] * 255 / max;
    return { mag, gx, gy };
}

function cannyEdges(g, w, h, sigma, low, high) {
    const { mag, gx, gy } = sobel(gaussianBlur(g, w, h, sigma), w, h);
    const nms = new Float32Array(w * h);
    for (let y = 1; y < h - 1; y++) for (let x = 1; x < w - 1; x++) {
        const i = y * w + x, m = mag[i];
        if (!m) continue;
        const ang = ((Math.atan2(gy[i], gx[i]) * 180 / Math.PI) + 180) % 180;
        let o = 1;
        if (ang >= 22.5 && ang < 67.5) o = w + 1; else if (ang >= 67.5 && ang < 112.5) o = w; else if (ang >= 112.5 && ang < 157.5) o = w - 1;
        if (m >= mag[i - o] && m >= mag[i + o]) nms[i] = m;
    }
    if (low > high) [low, high] = [high, low];
    const out = new Float32Array(w * h), stack = [];
    for (let i = 0; i < nms.length; i++) if (nms[i] >= high) { out[i] = 1; stack.push(i); }
    while (stack.length) {
        const i = stack.pop(), x = i % w, y = (i - x) / w;
        for (let dy = -1; dy <= 1; dy++) for (let dx = -1; dx <= 1; dx++) {
            const nx = x + dx, ny = y + dy, j = ny * w + nx;
            if (nx >= 0 && ny >= 0 && nx < w && ny < h && !out[j] && nms[j] >= low) { out[j] = 1; stack.push(j); }
        }
    }
    return out;
}

// Zhang-Suen thinning of a 0/1 image.
function skeletonize(bin, w, h) {
    const m = Uint8Array.from(bin), p = new Uint8Array(8);
    const at = (x, y) => (x >= 0 && y >= 0 && x < w && y < h ? m[y * w + x] : 0);
    let fg = [];
    for (let i = 0; i < m.length; i++) if (m[i]) fg.push(i);
    for (let changed = true, guard = 0; changed && guard < 100; guard++) {
        changed = false;
        for (let pass = 0; pass < 2; pass++) {
            const del = [];
            for (const i of fg) {
                if (!m[i]) continue;
                const x = i % w, y = (i - x) / w;
                p[0] = at(x, y - 1); p[1] = at(x + 1, y - 1); p[2] = at(x + 1, y); p[3] = at(x + 1, y + 1);
                p[4] = at(x, y + 1); p[5] = at(x - 1, y + 1); p[6] = at(x - 1, y); p[7] = at(x - 1, y - 1);
                const b = p[0] + p[1] + p[2] + p[3] + p[4] + p[5] + p[6] + p[7];
                if (b < 2 || b > 6) continue;
                let a = 0;
                for (let k = 0; k < 8; k++) if (!p[k] && p[(k + 1) & 7]) a++;
                if (a !== 1) continue;
                if (pass === 0 ? (p[0] * p[2] * p[4] || p[2] * p[4] * p[6]) : (p[0] * p[2] * p[6] || p[0] * p[4] * p[6])) continue;
                del.push(i);
            }
            for (const i of del) m[i] = 0;
            if (del.length) changed = true;
        }
        fg = fg.filter(i => m[i]);
    }
    return m;
}

// Square dilation by r pixels (max filter, separable).
function dilate(e, w, h, r) {
    if (r < 1) return e;
    const tmp = new Float32Array(w * h), out = new Float32Array(w * h);
    for (let y = 0; y < h; y++) for (let x = 0; x < w; x++) {
        let m = 0;
        for (let i = Math.max(0, x - r); i <= Math.min(w - 1, x + r); i++) m = Math.max(m, e[y * w + i]);
        tmp[y * w + x] = m;
    }
    for (let y = 0; y < h; y++) for (let x = 0; x < w; x++) {
        let m = 0;
        for (let i = Math.max(0, y - r); i <= Math.min(h - 1, y + r); i++) m = Math.max(m, tmp[i * w + x]);
        out[y * w + x] = m;
    }
    return out;
}

// Edge detection on the main canvas, drawn as lines in opts.color on a transparent, canvas-sized
// image. algo: sobel (sensitivity), canny (sigma, lowThreshold, highThreshold, 0-100), contour
// (threshold 0-255, outline of the brighter areas), skeleton (threshold, centre lines of the darker
// areas). antiAlias (0-10) softens the line edges, lineWidth thickens them.
export function applyImageAnalysis(canvas, algo, opts, w, h) {
    if (!canvas) return null;
    const o = opts || {};
    const W = Math.max(1, Math.round(num(w, canvas.width))), H = Math.max(1, Math.round(num(h, canvas.height)));
    const src = copyCanvas(picture(canvas), W, H), n = W * H;
    const g = grayOf(ctx2d(src).getImageData(0, 0, W, H).data, n);
    const aa = clamp(num(o.antiAlias, 1), 0, 10), threshold = num(o.threshold, 128);
    let e = new Float32Array(n);
    switch (String(algo || 'sobel').toLowerCase()) {
        case 'canny':
            e = cannyEdges(g, W, H, num(o.sigma, 1.4), num(o.lowThreshold, 20) * 2.55, num(o.highThreshold, 50) * 2.55);
            break;
        case 'contour':
        case 'contours': {
            const bin = g.map(v => (v >= threshold ? 1 : 0));
            for (let y = 0; y < H; y++) for (let x = 0; x < W; x++) {
                const i = y * W + x;
                if (bin[i] && ((x > 0 && !bin[i - 1]) || (x < W - 1 && !bin[i + 1]) || (y > 0 && !bin[i - W]) || (y < H - 1 && !bin[i + W]))) e[i] = 1;
            }
            break;
        }
        case 'skeleton':
        case 'skeletonize':
            e = Float32Array.from(skeletonize(g.map(v => (v < threshold ? 1 : 0)), W, H));
            break;
        default: {
            // Sobel: the threshold falls as sensitivity rises; antiAlias widens the soft ramp.
            const { mag } = sobel(g, W, H);
            const thr = (100 - clamp(num(o.sensitivity, 50), 0, 100)) / 100 * 255, ramp = aa * 25.5;
            for (let i = 0; i < n; i++) e[i] = ramp > 0 ? clamp((mag[i] - thr + ramp / 2) / ramp, 0, 1) : (mag[i] >= thr ? 1 : 0);
        }
    }
    e = dilate(e, W, H, Math.round((clamp(num(o.lineWidth, 1), 1, 20) - 1) / 2));
    const out = newCanvas(W, H), octx = ctx2d(out), id = octx.createImageData(W, H), d = id.data;
    const [cr, cg, cb, ca] = rgba(o.color || '#90EE90');
    for (let i = 0; i < n; i++) {
        let v = e[i];
        // Anti-aliasing for the hard-edged algorithms: a faint halo from the 4 neighbours.
        if (aa > 0 && v < 1) {
            const x = i % W;
            const s = (x > 0 ? e[i - 1] : 0) + (x < W - 1 ? e[i + 1] : 0) + (i >= W ? e[i - W] : 0) + (i + W < n ? e[i + W] : 0);
            v = Math.max(v, Math.min(1, s * 0.12 * Math.min(aa, 3)));
        }
        if (!v) continue;
        d[i * 4] = cr; d[i * 4 + 1] = cg; d[i * 4 + 2] = cb; d[i * 4 + 3] = v * ca;
    }
    octx.putImageData(id, 0, 0);
    const rid = newId('analysis');
    images.set(rid, out);
    return rid;
}

// ── Liquify (a displacement field over the layer's pixels, no mesh) ─────

const liquifies = new Map(); // liquify canvas -> state

function liquifyShow(canvas, st) {
    const ctx = canvas.getContext('2d');
    ctx.clearRect(0, 0, st.w, st.h);
    ctx.drawImage(st.result, 0, 0);
    if (!st.showMesh) return;
    // Grid lines moved the way the pixels moved (first-order inverse of the field).
    const cells = clamp(Math.round(num(st.mesh, 10)), 2, 60), step = Math.min(st.w, st.h) / cells, f = st.field;
    const at = (x, y) => {
        const i = (clamp(Math.round(y), 0, st.h - 1) * st.w + clamp(Math.round(x), 0, st.w - 1)) * 2;
        return [x - f[i], y - f[i + 1]];
    };
    ctx.save();
    ctx.strokeStyle = 'rgba(0, 200, 255, 0.6)';
    ctx.lineWidth = 1;
    ctx.beginPath();
    for (let y = 0; y <= st.h; y += step) {
        for (let x = 0; x <= st.w; x += 4) { const [px, py] = at(x, y); if (x === 0) ctx.moveTo(px, py); else ctx.lineTo(px, py); }
    }
    for (let x = 0; x <= st.w; x += step) {
        for (let y = 0; y <= st.h; y += 4) { const [px, py] = at(x, y); if (y === 0) ctx.moveTo(px, py); else ctx.lineTo(px, py); }
    }
    ctx.stroke();
    ctx.restore();
}

// Redraws the result in the rectangle: out(p) = src(p + field(p)), bilinear.
function liquifyRemap(st, rx0, ry0, rx1, ry1) {
    const { w, h, src, field } = st;
    rx0 = clamp(Math.floor(rx0), 0, w - 1); ry0 = clamp(Math.floor(ry0), 0, h - 1);
    rx1 = clamp(Math.ceil(rx1), 0, w - 1); ry1 = clamp(Math.ceil(ry1), 0, h - 1);
    const out = st.out.data;
    for (let y = ry0; y <= ry1; y++) for (let x = rx0; x <= rx1; x++) {
        const i = y * w + x;
        const sx = clamp(x + field[i * 2], 0, w - 1), sy = clamp(y + field[i * 2 + 1], 0, h - 1);
        const x0 = Math.floor(sx), y0 = Math.floor(sy), x1 = Math.min(w - 1, x0 + 1), y1 = Math.min(h - 1, y0 + 1);
        const fx = sx - x0, fy = sy - y0;
        const a = (y0 * w + x0) * 4, b = (y0 * w + x1) * 4, c = (y1 * w + x0) * 4, d = (y1 * w + x1) * 4;
        for (let k = 0; k < 4; k++) {
            const top = src[a + k] + (src[b + k] - src[a + k]) * fx, bot = src[c + k] + (src[d + k] - src[c + k]) * fx;
            out[i * 4 + k] = top + (bot - top) * fy;
        }
    }
    st.result.getContext('2d').putImageData(st.out, 0, 0, rx0, ry0, rx1 - rx0 + 1, ry1 - ry0 + 1);
}

// One push dab at (cx, cy) moving the pixels by (vx, vy), fading to the brush edge.
function liquifyPush(st, cx, cy, vx, vy, r, k) {
    const { w, h, field } = st, pad = Math.ceil(Math.hypot(vx, vy)) + 2;
    const x0 = clamp(Math.floor(cx - r - pad), 0, w - 1), x1 = clamp(Math.ceil(cx + r + pad), 0, w - 1);
    const y0 = clamp(Math.floor(cy - r - pad), 0, h - 1), y1 = clamp(Math.ceil(cy + r + pad), 0, h - 1);
    const bw = x1 - x0 + 1, old = new Float32Array(bw * (y1 - y0 + 1) * 2);
    for (let y = y0; y <= y1; y++) old.set(field.subarray((y * w + x0) * 2, (y * w + x1 + 1) * 2), (y - y0) * bw * 2);
    const sample = (x, y, c) => {
        const ix = clamp(Math.round(x), x0, x1) - x0, iy = clamp(Math.round(y), y0, y1) - y0;
        return old[(iy * bw + ix) * 2 + c];
    };
    const r2 = r * r;
    for (let y = Math.max(y0, Math.floor(cy - r)); y <= Math.min(y1, Math.ceil(cy + r)); y++) {
        for (let x = Math.max(x0, Math.floor(cx - r)); x <= Math.min(x1, Math.ceil(cx + r)); x++) {
            const d2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
            if (d2 >= r2) continue;
            const f = (1 - d2 / r2) ** 2 * k, sx = vx * f, sy = vy * f, i = (y * w + x) * 2;
            field[i] = sample(x - sx, y - sy, 0) - sx;
            field[i + 1] = sample(x - sx, y - sy, 1) - sy;
        }
    }
}

// Draws the layer's objects onto the liquify canvas (shown at its pixel size) and starts a fresh
// field. mesh: grid cells along the shorter side for the mesh view.
export function liquifyInit(canvas, payload, w, h, mesh) {
    if (!canvas) return;
    const W = Math.max(1, Math.round(num(w, 1))), H = Math.max(1, Math.round(num(h, 1)));
    canvas.width = W; canvas.height = H;
    canvas.style.width = W + 'px'; canvas.style.height = H + 'px';
    const srcData = ctx2d(renderObjects(payload && payload.objects, W, H)).getImageData(0, 0, W, H);
    const st = {
        w: W, h: H, mesh, showMesh: false, src: srcData.data,
        out: new ImageData(new Uint8ClampedArray(srcData.data), W, H),
        field: new Float32Array(W * H * 2), result: newCanvas(W, H)
    };
    st.result.getContext('2d').putImageData(st.out, 0, 0);
    liquifies.set(canvas, st);
    liquifyShow(canvas, st);
}

// A brush segment from (x0, y0) to (x1, y1). mode: 'push' (the only LiquifyBrushMode); size is
// the brush radius, strength 0-1.
export function liquifyBrush(canvas, x0, y0, x1, y1, mode, size, strength, showMesh) {
    const st = liquifies.get(canvas);
    if (!st) return;
    st.showMesh = !!showMesh;
    const r = Math.max(2, num(size, 60)), k = clamp(num(strength, 0.5), 0, 1);
    const ax = num(x0, 0), ay = num(y0, 0), bx = num(x1, ax), by = num(y1, ay);
    const dist = Math.hypot(bx - ax, by - ay);
    if (dist > 0 && String(mode || 'push').toLowerCase() === 'push') {
        const n = Math.max(1, Math.ceil(dist / (r * 0.25))), vx = (bx - ax) / n, vy = (by - ay) / n;
        for (let i = 0; i < n; i++) liquifyPush(st, ax + vx * i, ay + vy * i, vx, vy, r, k);
        liquifyRemap(st, Math.min(ax, bx) - r - 2, Math.min(ay, by) - r - 2, Math.max(ax, bx) + r + 2, Math.max(ay, by) + r + 2);
    }
    liquifyShow(canvas, st);
}

export function liquifyReset(canvas, mesh) {
    const st = liquifies.get(canvas);
    if (!st) return;
    st.mesh = mesh ?? st.mesh;
    st.field.fill(0);
    st.out.data.set(st.src);
    st.result.getContext('2d').putImageData(st.out, 0, 0);
    liquifyShow(canvas, st);
}

// Stores the liquified pixels (canvas-sized) under id.
export function liquifyApply(canvas, id) {
    const st = liquifies.get(canvas);
    if (!st || !id) return false;
    images.set(id, copyCanvas(st.result));
    liquifies.delete(canvas);
    return true;
}

// ── Masks ───────────────────────────────────────────────────────────────

function maskOf(id, w, h) {
    let m = images.get(id);
    if (!m) {
        m = newCanvas(w, h);
        const ctx = m.getContext('2d');
        ctx.fillStyle = '#ffffff';
        ctx.fillRect(0, 0, m.width, m.height);
        images.set(id, m);
    }
    return m;
}

export function createMask(canvas, id, w, h, fill) {
    const m = newCanvas(w, h), ctx = m.getContext('2d');
    ctx.fillStyle = fill || 'white';
    ctx.fillRect(0, 0, m.width, m.height);
    images.set(id, m);
}

// A brush stroke into the mask (mask pixels); width is the stroke width.
export function paintToMask(id, pts, color, width, w, h, hardness, curve) {
    const p = points(pts);
    if (!id || !p.length) return;
    strokeBrush(maskOf(id, w, h).getContext('2d'), p, color || '#000000', num(width, 10), hardness, curve);
}

// A filled shape (Rectangle, Ellipse, Triangle, Diamond) or a stroked Line/Arrow into the mask.
export function paintShapeToMask(id, type, x, y, w, h, color, strokeWidth, cw, ch) {
    if (!id) return;
    const ctx = maskOf(id, cw, ch).getContext('2d');
    const t = String(type || 'rectangle').toLowerCase();
    x = num(x, 0); y = num(y, 0); w = num(w, 0); h = num(h, 0);
    ctx.save();
    ctx.fillStyle = ctx.strokeStyle = color || '#000000';
    if (t === 'line' || t === 'arrow') {
        const sw = Math.max(1, num(strokeWidth, 2)), x2 = x + w, y2 = y + h;
        ctx.lineWidth = sw;
        ctx.lineCap = 'round';
        ctx.beginPath();
        ctx.moveTo(x, y);
        ctx.lineTo(x2, y2);
        ctx.stroke();
        if (t === 'arrow') {
            const a = Math.atan2(y2 - y, x2 - x), head = Math.max(10, sw * 3);
            ctx.beginPath();
            ctx.moveTo(x2, y2);
            ctx.lineTo(x2 - head * Math.cos(a - 0.45), y2 - head * Math.sin(a - 0.45));
            ctx.lineTo(x2 - head * Math.cos(a + 0.45), y2 - head * Math.sin(a + 0.45));
            ctx.closePath();
            ctx.fill();
        }
        ctx.restore();
        return;
    }
    if (w < 0) { x += w; w = -w; }
    if (h < 0) { y += h; h = -h; }
    ctx.beginPath();
    if (t === 'ellipse') ctx.ellipse(x + w / 2, y + h / 2, w / 2, h / 2, 0, 0, Math.PI * 2);
    else if (t === 'triangle') { ctx.moveTo(x + w / 2, y); ctx.lineTo(x + w, y + h); ctx.lineTo(x, y + h); ctx.closePath(); }
    else if (t === 'diamond') { ctx.moveTo(x + w / 2, y); ctx.lineTo(x + w, y + h / 2); ctx.lineTo(x + w / 2, y + h); ctx.lineTo(x, y + h / 2); ctx.closePath(); }
    else ctx.rect(x, y, w, h);
    ctx.fill();
    ctx.restore();
}

// Replaces the mask with the gradient's luminance (fg at the start, bg at the end).
export function renderGradientToMask(canvas, id, x1, y1, x2, y2, fg, bg, type, w, h) {
    if (!id) return;
    const old = images.get(id);
    images.set(id, gradientCanvas(old ? old.width : w, old ? old.height : h, num(x1, 0), num(y1, 0), num(x2, 1), num(y2, 0), fg, bg, type, true));
}

// Scales by (sx, sy) and rotates by angle (degrees) about (cx, cy); uncovered areas stay shown.
export function transformMaskBitmap(id, sx, sy, angle, cx, cy, w, h) {
    const old = images.get(id);
    if (!old) return;
    const m = newCanvas(num(w, old.width), num(h, old.height)), ctx = m.getContext('2d');
    ctx.fillStyle = '#ffffff';
    ctx.fillRect(0, 0, m.width, m.height);
    ctx.translate(num(cx, 0), num(cy, 0));
    ctx.rotate(num(angle, 0) * Math.PI / 180);
    ctx.scale(num(sx, 1), num(sy, 1));
    ctx.translate(-num(cx, 0), -num(cy, 0));
    ctx.drawImage(old, 0, 0);
    images.set(id, m);
}

// After a canvas resize: the mask moves by (dx, dy) onto a newW×newH mask; new areas are shown.
export function shiftMask(id, dx, dy, oldW, oldH, newW, newH) {
    const old = images.get(id);
    if (!old) return;
    const m = newCanvas(newW, newH), ctx = m.getContext('2d');
    ctx.fillStyle = '#ffffff';
    ctx.fillRect(0, 0, m.width, m.height);
    ctx.drawImage(old, 0, 0, num(oldW, old.width), num(oldH, old.height), num(dx, 0), num(dy, 0), num(oldW, old.width), num(oldH, old.height));
    images.set(id, m);
}

export function renderMaskThumbnail(id, tw, th) {
    const m = images.get(id);
    if (!m) return null;
    const c = newCanvas(tw, th), ctx = c.getContext('2d');
    const s = Math.min(c.width / m.width, c.height / m.height), dw = m.width * s, dh = m.height * s;
    ctx.fillStyle = '#808080';
    ctx.fillRect(0, 0, c.width, c.height);
    ctx.drawImage(m, (c.width - dw) / 2, (c.height - dh) / 2, dw, dh);
    return c.toDataURL('image/png');
}

// ── Preset layers (animated canvases inside <div id=elementId>) ────────

const presets = new Map(); // layer id -> instance
const pendingInits = new Map(); // layer id -> animation frame of a retried init

// Per-instance random values, rebuilt when the count or seed changes.
function randoms(inst, key, count, seed) {
    const k = key + ':' + count + ':' + seed;
    if (inst.cacheKey !== k) {
        const rnd = mulberry32(seed || 1), list = [];
        for (let i = 0; i < count; i++) list.push([rnd(), rnd(), rnd(), rnd()]);
        inst.cache = list;
        inst.cacheKey = k;
    }
    return inst.cache;
}

// Keeps the canvas in its element (Blazor may re-create the div) and sized to it.
function presetCanvas(inst) {
    if (!inst.el.isConnected) {
        const el = document.getElementById(inst.elementId);
        if (el) inst.el = el;
    }
    if (inst.canvas.parentNode !== inst.el) inst.el.appendChild(inst.canvas);
    // Sized to the element, or to the main canvas beside it while the element has no size.
    const main = inst.el.parentElement && inst.el.parentElement.querySelector(':scope > canvas');
    const w = Math.max(1, Math.round(inst.el.clientWidth || (main && main.width) || inst.canvas.width));
    const h = Math.max(1, Math.round(inst.el.clientHeight || (main && main.height) || inst.canvas.height));
    if (inst.canvas.width !== w) inst.canvas.width = w;
    if (inst.canvas.height !== h) inst.canvas.height = h;
    return inst.canvas.getContext('2d');
}

// The <rennedex-background> element's painters, over the preset's background colour.
function drawBackground(ctx, w, h, o, t, inst) {
    const colors = Array.isArray(o.colors) && o.colors.length ? o.colors : ['rgba(100, 150, 255, 0.6)'];
    const seed = Math.trunc(num(o.seed, 0));
    if (inst.bgSeed !== seed) inst.bgRand = Array.from({ length: 400 }, mulberry32(inst.bgSeed = seed));
    ctx.fillStyle = o.backgroundColor || '#1a1a2e';
    ctx.fillRect(0, 0, w, h);
    drawBackgroundStyle(ctx, w, h, t * num(o.speed, 1), String(o.style || 'waves').toLowerCase(), {
        colors, color: (i) => colors[i % colors.length], scale: Math.max(0.1, num(o.scale, 1)), r: inst.bgRand,
        seed, intensity: Math.max(0, num(o.intensity, 1)), base: false,
    });
}

// Expanding rings; with a content image (setPresetContentImage, the main canvas) the picture
// under each ring is magnified a little, like a lens.
function drawWaterRipple(ctx, w, h, o, t, inst) {
    const speed = Math.max(0.1, num(o.speed, 2)) * 60, spread = Math.max(20, num(o.spread, 300));
    // Ambient drops, so the layer moves without a pointer.
    if (t - (inst.lastDrop ?? -1e9) > 1.6 || t < inst.lastDrop) {
        const r = mulberry32(Math.floor(t * 1000) + 5);
        inst.drops.push({ x: r() * w, y: r() * h, t0: t });
        inst.lastDrop = t;
    }
    inst.drops = inst.drops.filter(d => t >= d.t0 && (t - d.t0) * speed < spread).slice(-30);
    for (const d of inst.drops) {
        const rad = (t - d.t0) * speed, fade = 1 - rad / spread, band = 6;
        if (inst.content && rad > band) {
            ctx.save();
            ctx.globalAlpha = 0.6 * fade;
            ctx.beginPath();
            ctx.arc(d.x, d.y, rad + band, 0, Math.PI * 2);
            ctx.arc(d.x, d.y, rad - band, 0, Math.PI * 2, true);
            ctx.clip();
            const s = 1 + 0.05 * fade;
            ctx.translate(d.x, d.y);
            ctx.scale(s, s);
            ctx.translate(-d.x, -d.y);
            ctx.drawImage(inst.content, 0, 0, w, h);
            ctx.restore();
        }
        ctx.globalAlpha = fade;
        ctx.strokeStyle = o.color || 'rgba(74, 144, 217, 0.3)';
        ctx.lineWidth = 3;
        ctx.beginPath();
        ctx.arc(d.x, d.y, rad, 0, Math.PI * 2);
        ctx.stroke();
        ctx.globalAlpha = 1;
    }
}

// Water below waterLine (% of the height from the bottom): three moving wave bands.
function drawSeaWater(ctx, w, h, o, t) {
    const speed = num(o.speed, 2), len = Math.max(20, num(o.spread, 300)), line = h * (1 - clamp(num(o.waterLine, 33), 0, 100) / 100);
    const amp = Math.min(h * 0.05, 18);
    for (let k = 0; k < 3; k++) {
        ctx.fillStyle = o.color || 'rgba(26, 107, 138, 0.3)';
        ctx.beginPath();
        ctx.moveTo(0, h);
        for (let x = 0; x <= w + 8; x += 8) {
            ctx.lineTo(x, line + k * amp * 0.8 + Math.sin((x / len) * Math.PI * 2 + t * speed * (0.6 + 0.25 * k) + k * 1.9) * amp
                + Math.sin((x / len) * Math.PI * 6 - t * speed * 0.9 + k) * amp * 0.2);
        }
        ctx.lineTo(w, h);
        ctx.closePath();
        ctx.fill();
    }
}

// Rain: `spread` drops falling at rainAngle degrees from vertical; positions depend only on t.
function drawRain(ctx, w, h, o, t, inst) {
    const count = Math.round(clamp(num(o.spread, 200), 1, 2000)), speed = num(o.speed ?? inst.playSpeed, 3) * 150;
    const ang = clamp(num(o.rainAngle, 0), -80, 80) * Math.PI / 180, sx = Math.sin(ang), sy = Math.cos(ang);
    const list = randoms(inst, 'rain', count, 11), span = w + h * Math.abs(Math.tan(ang));
    ctx.strokeStyle = o.color || 'rgba(200, 210, 220, 0.6)';
    ctx.lineWidth = 1.2;
    ctx.beginPath();
    for (const r4 of list) {
        const len = 10 + r4[2] * 15, v = speed * (0.7 + 0.6 * r4[3]), travel = h + len;
        const dist = ((r4[1] * travel + v * t) % travel + travel) % travel;
        const y = dist * sy - len, x = r4[0] * span - (sx > 0 ? h * Math.tan(ang) : 0) + dist * sx;
        ctx.moveTo(x, y);
        ctx.lineTo(x + sx * len, y + sy * len);
    }
    ctx.stroke();
}

// Particles drifting on slow loops, and wind streaks blowing across.
function drawParticles(ctx, w, h, o, t, inst) {
    const count = Math.round(clamp(num(o.count, 80), 1, 1000)), speed = num(o.speed ?? inst.playSpeed, 1) * 25;
    ctx.fillStyle = o.color || 'rgba(255, 255, 255, 0.8)';
    for (const r4 of randoms(inst, 'particle', count, 21)) {
        const a = r4[2] * Math.PI * 2, x = r4[0] * w + Math.cos(a) * speed * t, y = r4[1] * h + Math.sin(a) * speed * t;
        ctx.beginPath();
        ctx.arc(((x % w) + w) % w, ((y % h) + h) % h, 1 + r4[3] * 2.5, 0, Math.PI * 2);
        ctx.fill();
    }
}

function drawWind(ctx, w, h, o, t, inst) {
    const count = Math.round(clamp(num(o.count, 50), 1, 500)), speed = num(o.speed ?? inst.playSpeed, 1) * 250;
    ctx.strokeStyle = o.color || 'rgba(255, 255, 255, 0.35)';
    ctx.lineWidth = 1.5;
    ctx.beginPath();
    for (const r4 of randoms(inst, 'wind', count, 31)) {
        const len = 40 + r4[2] * 100, travel = w + len, v = speed * (0.6 + 0.8 * r4[3]);
        const x = ((r4[0] * travel + v * t) % travel) - len, y = r4[1] * h;
        ctx.moveTo(x, y);
        for (let k = 1; k <= 6; k++) ctx.lineTo(x + (len * k) / 6, y + Math.sin(t * 2 + r4[1] * 10 + k * 0.5) * 4);
    }
    ctx.stroke();
}

const PRESET_DRAW = {
    background: drawBackground, waterripple: drawWaterRipple, seawater: drawSeaWater,
    rain: drawRain, particle: drawParticles, wind: drawWind
};

function drawPreset(inst) {
    if (!inst.visible) return;
    const ctx = presetCanvas(inst), w = inst.canvas.width, h = inst.canvas.height;
    ctx.clearRect(0, 0, w, h);
    const fn = PRESET_DRAW[inst.type];
    if (!fn) return;
    ctx.save();
    try { fn(ctx, w, h, inst.opts, inst.time, inst); } catch (e) { console.warn('rennedexImageEditorTools: preset draw failed', inst.type, e); }
    ctx.restore();
}

function startLoop(inst) {
    if (inst.raf) return;
    let last = performance.now();
    const step = now => {
        if (presets.get(inst.id) !== inst || !inst.playing) { inst.raf = 0; return; }
        inst.time += Math.min(0.1, Math.max(0, now - last) / 1000);
        last = now;
        drawPreset(inst);
        inst.raf = requestAnimationFrame(step);
    };
    inst.raf = requestAnimationFrame(step);
}

function stopLoop(inst) {
    if (inst.raf) cancelAnimationFrame(inst.raf);
    inst.raf = 0;
}

// Water ripples with followMouse drop where the pointer moves over the element.
function onPresetPointer(inst, e) {
    const r = inst.el.getBoundingClientRect();
    if (!r.width || !r.height || e.clientX < r.left || e.clientY < r.top || e.clientX > r.right || e.clientY > r.bottom) return;
    const x = (e.clientX - r.left) * inst.canvas.width / r.width, y = (e.clientY - r.top) * inst.canvas.height / r.height;
    const lastDrop = inst.drops[inst.drops.length - 1];
    if (lastDrop && inst.time - lastDrop.t0 < 0.12 && Math.hypot(lastDrop.x - x, lastDrop.y - y) < 30) return;
    inst.drops.push({ x, y, t0: inst.time });
}

// type: a PresetLayerType name (Background, WaterRipple, SeaWater, Rain, Particle, Wind).
export function initPresetLayer(id, type, elementId, opts, tries = 0) {
    destroyPresetLayer(id);
    const el = document.getElementById(elementId);
    if (!el) {
        // The view may not have rendered the element yet: try again for about a second.
        if (tries < 60) pendingInits.set(id, requestAnimationFrame(() => initPresetLayer(id, type, elementId, opts, tries + 1)));
        return;
    }
    const canvas = document.createElement('canvas');
    canvas.style.cssText = 'position:absolute;left:0;top:0;width:100%;height:100%;pointer-events:none;';
    el.appendChild(canvas);
    const kind = String(type || '').toLowerCase();
    const inst = {
        id, type: kind, elementId, el, canvas, opts: { ...(opts || {}) }, time: 0, visible: true,
        playSpeed: 1, raf: 0, drops: [], content: null, onPointer: null,
        // Background follows its `animating` option; the others run until frozen.
        playing: kind === 'background' ? !!(opts && opts.animating) : true
    };
    if (kind === 'waterripple' && inst.opts.followMouse !== false) {
        inst.onPointer = e => onPresetPointer(inst, e);
        window.addEventListener('pointermove', inst.onPointer, { passive: true });
    }
    presets.set(id, inst);
    drawPreset(inst);
    if (inst.playing) startLoop(inst);
}

// Merges the options into the running instance without restarting it.
export function updatePresetLayer(id, opts) {
    const inst = presets.get(id);
    if (!inst) return;
    Object.assign(inst.opts, opts || {});
    if (inst.type === 'background' && opts && 'animating' in opts) inst.playing = !!opts.animating;
    if (inst.playing) startLoop(inst); else { stopLoop(inst); drawPreset(inst); }
}

export function destroyPresetLayer(id) {
    if (pendingInits.has(id)) { cancelAnimationFrame(pendingInits.get(id)); pendingInits.delete(id); }
    const inst = presets.get(id);
    if (!inst) return;
    stopLoop(inst);
    if (inst.onPointer) window.removeEventListener('pointermove', inst.onPointer);
    inst.canvas.remove();
    presets.delete(id);
}

export function disposeAllPresetLayers() {
    for (const id of [...presets.keys(), ...pendingInits.keys()]) destroyPresetLayer(id);
}

export function playPresetLayer(id, speed) {
    const inst = presets.get(id);
    if (!inst) return;
    inst.playSpeed = num(speed, 1);
    inst.playing = true;
    startLoop(inst);
}

export function freezePresetLayer(id) {
    const inst = presets.get(id);
    if (!inst) return;
    inst.playing = false;
    stopLoop(inst);
    drawPreset(inst);
}

// Seconds; a playing layer carries on from there.
export function setPresetLayerTime(id, t) {
    const inst = presets.get(id);
    if (!inst) return;
    inst.time = Math.max(0, num(t, 0));
    drawPreset(inst);
}

export function setPresetLayerOpacity(id, opacity) {
    const inst = presets.get(id);
    if (inst) inst.canvas.style.opacity = String(clamp(num(opacity, 1), 0, 1));
}

export function setPresetLayerVisibility(id, visible) {
    const inst = presets.get(id);
    if (!inst) return;
    inst.visible = !!visible;
    inst.canvas.style.display = inst.visible ? '' : 'none';
    if (inst.visible) drawPreset(inst);
}

export function getPresetAutoPlayTime(id) {
    const inst = presets.get(id);
    return inst ? inst.time : 0;
}

// The just-rendered main canvas, which a WaterRipple layer distorts under its rings.
export function setPresetContentImage(layerId, canvas) {
    const inst = presets.get(layerId);
    if (!inst || !canvas || !canvas.width) return;
    if (!inst.content || inst.content.width !== canvas.width || inst.content.height !== canvas.height) {
        inst.content = newCanvas(canvas.width, canvas.height);
    }
    const ctx = inst.content.getContext('2d');
    ctx.clearRect(0, 0, canvas.width, canvas.height);
    ctx.drawImage(canvas, 0, 0);
    if (!inst.playing) drawPreset(inst);
}
