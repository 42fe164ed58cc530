// rennedexImageEditor.js: browser side of RennedexImageEditor (canvas rendering, pointer/key events,
// image store, overlay drawing, thumbnails, files, inline text editor and font picker).
//
// Exports used by the C# side:
//   setup:        init, resize, dispose, getFileState, setActiveTool, setSelectedObjectInfo
//   localStorage: savePanelState, loadPanelState, saveBannerState, loadBannerState, clearBannerState
//   render:       renderBatch, captureDragSnapshots, clearDragSnapshots, renderGuides, drawRulers,
//                 drawEdgeDistances (setPresetContentImage lives in rennedexImageEditorTools.js)
//   image store:  uploadImage, uploadImageFromBase64, loadImageFromBase64, getImageAsBase64,
//                 exportImageAsBase64, removeImage
//   overlay:      clearOverlay, drawOverlayRect, drawOverlayShape, drawOverlayPath, drawOverlayLine,
//                 drawOverlayLasso, drawOverlayCropRegion, drawPenPreview, drawCalligraphyOverlay,
//                 drawSprayOverlay, drawCloneSourceIndicator, drawCloneStampPreview,
//                 startMarchingAnts, stopMarchingAnts
//   thumbnails:   renderLayerThumbnail, captureCanvasThumbnail, generateChannelThumbnails,
//                 renderBannerThumbnail
//   files:        exportCanvas, exportBannerAsPng, downloadBlob, saveToFileHandle, saveAsWithPicker
//   text, fonts:  showInlineTextEditor, hideInlineTextEditor, showFontPicker, hideFontPicker,
//                 loadGoogleFont, loadWebFont
//   DOM:          clickElement, focusElement, scrollElement, getElementDimensions,
//                 getElementScreenRect, startDividerDrag
// Internal helpers for rennedexImageEditorTools.js and rennedexBannerProducer.js:
//   images, overlayFor, newCanvas, drawObjects, compositeLayers, canvasToBase64, loadBase64,
//   pictureOf (the last rendered picture without grid, channel view or selection marks)
//
// All coordinates are canvas pixels. Objects rotate about their centre (degrees).

import { saveBlob } from './rennedexImageLibrary.js';

export const images = new Map();      // id -> canvas with the decoded pixels (masks too, white = shown)
const editors = new Map();            // main canvas -> editor state
let fontsBase = null;                 // absolute URL of the web-font stand-in, set by init

// ── Internal helpers ────────────────────────────────────────────────────

export function newCanvas(w, h) {
    const c = document.createElement('canvas');
    c.width = Math.max(1, Math.round(w || 1));
    c.height = Math.max(1, Math.round(h || 1));
    return c;
}

// The last rendered picture of a main canvas without grid, channel view or selection marks
// (null before the first renderBatch).
export function pictureOf(canvas) {
    const st = editors.get(canvas);
    return st && st.picture ? st.picture : null;
}

export function overlayFor(canvas) {
    const st = editors.get(canvas);
    return st ? st.overlay : null;
}

export function canvasToBase64(c) {
    const url = c.toDataURL('image/png');
    return url.substring(url.indexOf(',') + 1);
}

export function loadBase64(b64) {
    const src = String(b64 || '').startsWith('data:') ? b64 : 'data:image/png;base64,' + b64;
    return new Promise((resolve, reject) => {
        const img = new Image();
        img.onload = () => {
            const c = newCanvas(img.naturalWidth, img.naturalHeight);
            c.getContext('2d').drawImage(img, 0, 0);
            resolve(c);
        };
        img.onerror = () => reject(new Error('image decode failed'));
        img.src = src;
    });
}

function num(v, d) {
    const n = Number(v);
    return v === null || v === undefined || Number.isNaN(n) ? d : n;
}

function ctx2d(c) {
    return c.getContext('2d', { willReadFrequently: true });
}

// ── Object drawing ──────────────────────────────────────────────────────

export function drawObjects(ctx, objects) {
    for (const o of objects || []) {
        if (!o) continue;
        ctx.save();
        try {
            ctx.globalAlpha *= num(o.opacity, 1);
            applyObjectTransform(ctx, o);
            switch (o.type) {
                case 'image': drawImageObject(ctx, o); break;
                case 'shape': drawShape(ctx, o); break;
                case 'text': drawText(ctx, o); break;
                case 'path': drawPath(ctx, o); break;
                case 'webcomponent': drawWebComponent(ctx, o); break;
            }
        } catch (e) {
            console.warn('rennedexImageEditor: draw failed', o.type, e);
        }
        ctx.restore();
    }
}

function applyObjectTransform(ctx, o) {
    const rot = num(o.rotation, 0), sx = num(o.skewX, 0), sy = num(o.skewY, 0);
    if (!rot && !sx && !sy) return;
    const cx = num(o.x, 0) + num(o.width, 0) / 2, cy = num(o.y, 0) + num(o.height, 0) / 2;
    ctx.translate(cx, cy);
    if (rot) ctx.rotate(rot * Math.PI / 180);
    if (sx || sy) ctx.transform(1, Math.tan(sy * Math.PI / 180), Math.tan(sx * Math.PI / 180), 1, 0, 0);
    ctx.translate(-cx, -cy);
}

function imageFilter(o) {
    const parts = [];
    const b = num(o.brightness, 0), c = num(o.contrast, 0), s = num(o.saturation, 0);
    if (b) parts.push(`brightness(${Math.max(0, 1 + b / 100)})`);
    if (c) parts.push(`contrast(${Math.max(0, 1 + c / 100)})`);
    if (s) parts.push(`saturate(${Math.max(0, 1 + s / 100)})`);
    return parts.length ? parts.join(' ') : 'none';
}

function drawImageObject(ctx, o) {
    const img = images.get(o.imageId);
    const x = num(o.x, 0), y = num(o.y, 0), w = num(o.width, 0), h = num(o.height, 0);
    if (!img) {
        // Missing pixels: a light placeholder box so the object can still be found.
        ctx.fillStyle = 'rgba(128,128,128,0.2)';
        ctx.fillRect(x, y, w, h);
        return;
    }
    const cr = o.crop;
    const sx = cr ? num(cr.x, 0) : 0, sy = cr ? num(cr.y, 0) : 0;
    const sw = cr ? num(cr.width, img.width) : img.width, sh = cr ? num(cr.height, img.height) : img.height;
    if (sw <= 0 || sh <= 0 || w === 0 || h === 0) return;
    ctx.translate(x + w / 2, y + h / 2);
    ctx.scale(o.flipH ? -1 : 1, o.flipV ? -1 : 1);
    ctx.filter = imageFilter(o);
    ctx.drawImage(img, sx, sy, sw, sh, -w / 2, -h / 2, w, h);
    ctx.filter = 'none';
}

function dashFor(style, width) {
    const w = Math.max(1, width);
    if (style === 'dashed') return [w * 4, w * 2];
    if (style === 'dotted') return [w, w * 1.5];
    return [];
}

function roundRectPath(ctx, x, y, w, h, r) {
    r = Math.max(0, Math.min(r, Math.abs(w) / 2, Math.abs(h) / 2));
    ctx.beginPath();
    if (ctx.roundRect && r > 0) ctx.roundRect(x, y, w, h, r);
    else ctx.rect(x, y, w, h);
}

function shapePath(ctx, type, x, y, w, h, radius) {
    switch (type) {
        case 'ellipse':
            ctx.beginPath();
            ctx.ellipse(x + w / 2, y + h / 2, Math.abs(w / 2), Math.abs(h / 2), 0, 0, Math.PI * 2);
            break;
        case 'triangle':
            ctx.beginPath();
            ctx.moveTo(x + w / 2, y); ctx.lineTo(x + w, y + h); ctx.lineTo(x, y + h); ctx.closePath();
            break;
        case 'diamond':
            ctx.beginPath();
            ctx.moveTo(x + w / 2, y); ctx.lineTo(x + w, y + h / 2); ctx.lineTo(x + w / 2, y + h);
            ctx.lineTo(x, y + h / 2); ctx.closePath();
            break;
        default:
            roundRectPath(ctx, x, y, w, h, radius || 0);
    }
}

// Arrow heads: style is none, arrow, dot, serif or stripe; (x, y) is the tip, angle points outwards.
function drawArrowHead(ctx, style, x, y, angle, lw, color) {
    if (!style || style === 'none') return;
    const s = Math.max(8, lw * 3);
    ctx.save();
    ctx.translate(x, y);
    ctx.rotate(angle);
    ctx.fillStyle = color;
    ctx.strokeStyle = color;
    ctx.setLineDash([]);
    ctx.beginPath();
    if (style === 'dot') {
        ctx.arc(0, 0, s / 2.5, 0, Math.PI * 2); ctx.fill();
    } else if (style === 'serif' || style === 'stripe') {
        ctx.lineWidth = Math.max(2, lw);
        ctx.moveTo(style === 'stripe' ? -s / 3 : 0, -s / 2); ctx.lineTo(style === 'stripe' ? -s / 3 : 0, s / 2); ctx.stroke();
    } else {
        ctx.moveTo(0, 0); ctx.lineTo(-s, -s / 2); ctx.lineTo(-s, s / 2); ctx.closePath(); ctx.fill();
    }
    ctx.restore();
}

function drawShape(ctx, o) {
    const x = num(o.x, 0), y = num(o.y, 0), w = num(o.width, 0), h = num(o.height, 0);
    const type = String(o.shapeType || 'rectangle').toLowerCase();
    const lw = num(o.strokeWidth, 0);
    const stroke = o.strokeColor && o.strokeColor !== 'transparent' && lw > 0 ? o.strokeColor : null;
    ctx.lineWidth = lw;
    ctx.setLineDash(dashFor(o.lineDash, lw));
    ctx.lineCap = o.lineDash === 'dotted' ? 'round' : 'butt';
    if (type === 'line' || type === 'arrow') {
        const ang = Math.atan2(h, w);
        const color = stroke || o.fillColor || '#000';
        ctx.strokeStyle = color;
        ctx.lineWidth = Math.max(1, lw);
        ctx.beginPath(); ctx.moveTo(x, y); ctx.lineTo(x + w, y + h); ctx.stroke();
        if (type === 'arrow' || (o.arrowEnd && o.arrowEnd !== 'none' && type === 'arrow')) {
            drawArrowHead(ctx, o.arrowEnd, x + w, y + h, ang, lw, color);
            drawArrowHead(ctx, o.arrowStart, x, y, ang + Math.PI, lw, color);
        }
        return;
    }
    shapePath(ctx, type, x, y, w, h, num(o.cornerRadius, 0));
    const fillImg = o.fillImageId ? images.get(o.fillImageId) : null;
    if (fillImg) {
        ctx.save();
        ctx.clip();
        // Scale is source pixels to canvas pixels; the offset is from the shape's top-left corner.
        const sc = num(o.fillImageScale, 1) || 1;
        ctx.drawImage(fillImg, x + num(o.fillImageOffsetX, 0), y + num(o.fillImageOffsetY, 0), fillImg.width * sc, fillImg.height * sc);
        ctx.restore();
    } else if (o.fillColor && o.fillColor !== 'transparent' && o.fillColor !== 'none') {
        ctx.fillStyle = o.fillColor;
        ctx.fill();
    }
    if (stroke) {
        ctx.strokeStyle = stroke;
        const align = o.strokeAlignment || 'center';
        if (align === 'inside' || align === 'outside') {
            // Double width, clipped to the inside, or drawn under an erased interior for outside.
            ctx.lineWidth = lw * 2;
            ctx.save();
            if (align === 'inside') {
                ctx.clip();
                ctx.stroke();
            } else {
                const tmp = newCanvas(ctx.canvas.width, ctx.canvas.height);
                const t = tmp.getContext('2d');
                t.setTransform(ctx.getTransform());
                shapePath(t, type, x, y, w, h, num(o.cornerRadius, 0));
                t.lineWidth = lw * 2; t.strokeStyle = stroke; t.setLineDash(dashFor(o.lineDash, lw));
                t.stroke();
                t.globalCompositeOperation = 'destination-out';
                t.fill();
                ctx.setTransform(1, 0, 0, 1, 0, 0);
                ctx.drawImage(tmp, 0, 0);
            }
            ctx.restore();
        } else {
            ctx.stroke();
        }
    }
}

// ── Text ────────────────────────────────────────────────────────────────

function quoteFamily(f) {
    f = String(f || 'sans-serif').trim();
    if (/^(serif|sans-serif|monospace|cursive|fantasy|system-ui)$/i.test(f) || /^["']/.test(f) || f.includes(',')) return f;
    return `"${f}"`;
}

function fontString(o, size) {
    const style = o.fontStyle && o.fontStyle !== 'normal' ? o.fontStyle + ' ' : '';
    const weight = o.fontWeight && o.fontWeight !== 'normal' ? o.fontWeight + ' ' : '';
    return `${style}${weight}${size}px ${quoteFamily(o.fontFamily)}`;
}

// Word-wraps each paragraph to maxW (no wrapping when maxW <= 0).
function wrapLines(ctx, text, maxW) {
    const out = [];
    for (const para of String(text ?? '').split('\n')) {
        if (maxW <= 0) { out.push(para); continue; }
        let line = '';
        for (const word of para.split(/(\s+)/)) {
            const test = line + word;
            if (line && ctx.measureText(test).width > maxW && word.trim()) {
                out.push(line.trimEnd());
                line = word.trimStart();
            } else {
                line = test;
            }
        }
        out.push(line);
    }
    return out;
}

const LINE_HEIGHT = 1.2;

function fitFontSize(ctx, o, w, h) {
    let lo = 4, hi = Math.max(8, Math.min(1000, h * 2)), best = lo;
    for (let i = 0; i < 14; i++) {
        const mid = (lo + hi) / 2;
        ctx.font = fontString(o, mid);
        const lines = wrapLines(ctx, o.text, w);
        const widest = Math.max(0, ...lines.map(l => ctx.measureText(l).width));
        if (lines.length * mid * LINE_HEIGHT <= h && widest <= w + 0.5) { best = mid; lo = mid; } else { hi = mid; }
    }
    return best;
}

function drawText(ctx, o) {
    const x = num(o.x, 0), y = num(o.y, 0), w = num(o.width, 0), h = num(o.height, 0);
    let size = num(o.fontSize, 24);
    if (o.autoFitText && w > 0 && h > 0) size = fitFontSize(ctx, o, w, h);
    ctx.font = fontString(o, size);
    ctx.fillStyle = o.color || '#000';
    ctx.textBaseline = 'top';
    if (o.attachedPath) { drawTextOnPath(ctx, o, size); return; }
    const align = o.textAlign || 'left';
    ctx.textAlign = align === 'center' || align === 'right' ? align : 'left';
    const tx = align === 'center' ? x + w / 2 : align === 'right' ? x + w : x;
    const lines = wrapLines(ctx, o.text, w > size ? w : 0);
    lines.forEach((line, i) => ctx.fillText(line, tx, y + i * size * LINE_HEIGHT + size * (LINE_HEIGHT - 1) / 2));
}

// Flattens an attached path ({points} or {bezierNodes with cp1X…}) to a polyline.
function flattenAttachedPath(p) {
    if (p.bezierNodes && p.bezierNodes.length) {
        const nodes = p.bezierNodes.map(n => ({ x: n.x, y: n.y, cp1x: n.cp1X ?? n.cp1x, cp1y: n.cp1Y ?? n.cp1y, cp2x: n.cp2X ?? n.cp2x, cp2y: n.cp2Y ?? n.cp2y }));
        return bezierPolyline(nodes, p.isClosed);
    }
    const pts = (p.points || []).map(q => ({ x: q.x, y: q.y }));
    if (p.isClosed && pts.length) pts.push(pts[0]);
    return pts;
}

function drawTextOnPath(ctx, o, size) {
    let pts = flattenAttachedPath(o.attachedPath);
    if (pts.length < 2) return;
    if (o.pathTextReverse) pts = pts.slice().reverse();
    const seg = [];
    let total = 0;
    for (let i = 1; i < pts.length; i++) {
        const l = Math.hypot(pts[i].x - pts[i - 1].x, pts[i].y - pts[i - 1].y);
        seg.push(l); total += l;
    }
    const at = d => {
        for (let i = 0; i < seg.length; i++) {
            if (d <= seg[i] || i === seg.length - 1) {
                const t = seg[i] ? Math.min(1, d / seg[i]) : 0, a = pts[i], b = pts[i + 1];
                return { x: a.x + (b.x - a.x) * t, y: a.y + (b.y - a.y) * t, ang: Math.atan2(b.y - a.y, b.x - a.x) };
            }
            d -= seg[i];
        }
        return null;
    };
    ctx.textAlign = 'center';
    ctx.textBaseline = 'alphabetic';
    let d = num(o.pathTextOffset, 0);
    for (const ch of String(o.text ?? '').replace(/\n/g, ' ')) {
        const cw = ctx.measureText(ch).width;
        if (d + cw / 2 > total) break;
        const p = at(d + cw / 2);
        if (p && d >= 0) {
            ctx.save(); ctx.translate(p.x, p.y); ctx.rotate(p.ang); ctx.fillText(ch, 0, 0); ctx.restore();
        }
        d += cw;
    }
}

// ── Paths ───────────────────────────────────────────────────────────────

// nodes: [{x, y, cp1x, cp1y, cp2x, cp2y}]; cp2 of a node and cp1 of the next shape the segment.
function bezierPolyline(nodes, closed) {
    const out = [];
    const n = nodes.length;
    if (!n) return out;
    out.push({ x: nodes[0].x, y: nodes[0].y });
    const segs = closed ? n : n - 1;
    for (let i = 0; i < segs; i++) {
        const a = nodes[i], b = nodes[(i + 1) % n];
        const c1x = a.cp2x ?? a.x, c1y = a.cp2y ?? a.y, c2x = b.cp1x ?? b.x, c2y = b.cp1y ?? b.y;
        for (let k = 1; k <= 16; k++) {
            const t = k / 16, u = 1 - t;
            out.push({
                x: u * u * u * a.x + 3 * u * u * t * c1x + 3 * u * t * t * c2x + t * t * t * b.x,
                y: u * u * u * a.y + 3 * u * u * t * c1y + 3 * u * t * t * c2y + t * t * t * b.y
            });
        }
    }
    return out;
}

function traceBezier(ctx, nodes, closed) {
    ctx.beginPath();
    ctx.moveTo(nodes[0].x, nodes[0].y);
    const n = nodes.length, segs = closed ? n : n - 1;
    for (let i = 0; i < segs; i++) {
        const a = nodes[i], b = nodes[(i + 1) % n];
        ctx.bezierCurveTo(a.cp2x ?? a.x, a.cp2y ?? a.y, b.cp1x ?? b.x, b.cp1y ?? b.y, b.x, b.y);
    }
    if (closed) ctx.closePath();
}

// Freehand points are stored where they were drawn; the object box (x, y, w, h) may have moved or
// been resized since, so the points are mapped from their own bounds (padded for calligraphy).
function pathPointsInBox(o) {
    const pts = o.points || [];
    if (!pts.length) return [];
    let minX = Infinity, minY = Infinity, maxX = -Infinity, maxY = -Infinity;
    for (const p of pts) {
        minX = Math.min(minX, p.x); minY = Math.min(minY, p.y); maxX = Math.max(maxX, p.x); maxY = Math.max(maxY, p.y);
    }
    const fc = String(o.falloffCurve || '');
    const pad = fc.startsWith('calligraphy:') ? num(o.strokeWidth, 2) * num(fc.split(':')[1], 1) : 0;
    minX -= pad; minY -= pad; maxX += pad; maxY += pad;
    const bw = Math.max(maxX - minX, 1), bh = Math.max(maxY - minY, 1);
    const sx = num(o.width, bw) / bw, sy = num(o.height, bh) / bh;
    const ox = num(o.x, minX), oy = num(o.y, minY);
    return pts.map(p => ({ x: ox + (p.x - minX) * sx, y: oy + (p.y - minY) * sy }));
}

// Bezier nodes are kept in their own space; the offset is path.x - the smallest node/control x.
function pathNodesInBox(o) {
    const nodes = o.bezierNodes;
    let minX = Infinity, minY = Infinity;
    for (const n of nodes) {
        for (const [px, py] of [[n.x, n.y], [n.cp1x, n.cp1y], [n.cp2x, n.cp2y]]) {
            if (px !== null && px !== undefined) minX = Math.min(minX, px);
            if (py !== null && py !== undefined) minY = Math.min(minY, py);
        }
    }
    const dx = nodes.length >= 2 ? num(o.x, minX) - minX : 0, dy = nodes.length >= 2 ? num(o.y, minY) - minY : 0;
    const mv = (v, d) => (v === null || v === undefined ? null : v + d);
    return nodes.map(n => ({
        x: n.x + dx, y: n.y + dy,
        cp1x: mv(n.cp1x, dx), cp1y: mv(n.cp1y, dy), cp2x: mv(n.cp2x, dx), cp2y: mv(n.cp2y, dy)
    }));
}

// Fast-mode renders (during drags) send paths without geometry; the last geometry seen for each
// path id is kept and mapped into the new box.
const pathGeometry = new Map();

function drawPath(ctx, o) {
    if (o.id && (o.points || o.bezierNodes)) pathGeometry.set(o.id, { points: o.points, bezierNodes: o.bezierNodes });
    else if (o.id && pathGeometry.has(o.id)) o = { ...o, ...pathGeometry.get(o.id) };
    const color = o.strokeColor || '#000';
    const lw = Math.max(0.5, num(o.strokeWidth, 2));
    const fc = String(o.falloffCurve || 'linear');
    ctx.strokeStyle = color;
    ctx.fillStyle = color;
    ctx.lineWidth = lw;
    ctx.lineCap = o.lineCap || 'round';
    ctx.lineJoin = o.lineJoin || 'round';
    if (o.bezierNodes && o.bezierNodes.length >= 2) {
        traceBezier(ctx, pathNodesInBox(o), o.isClosed);
        ctx.stroke();
        return;
    }
    if (!o.points) {
        // Fast mode sends no geometry: a light box keeps the object visible while dragging.
        ctx.strokeStyle = 'rgba(128,128,128,0.6)';
        ctx.lineWidth = 1;
        ctx.setLineDash([4, 3]);
        ctx.strokeRect(num(o.x, 0), num(o.y, 0), num(o.width, 0), num(o.height, 0));
        return;
    }
    const pts = pathPointsInBox(o);
    if (!pts.length) return;
    if (fc.startsWith('spray:')) { sprayDots(ctx, pts, color, lw, num(o.hardness, 50), fc); return; }
    if (fc.startsWith('calligraphy:')) { calligraphyStroke(ctx, pts, lw, num(o.hardness, 45), num(fc.split(':')[1], 1)); return; }
    const hard = num(o.hardness, 100);
    if (hard < 100) {
        // Soft brush: a blurred stroke, blur growing as hardness falls.
        ctx.filter = `blur(${(lw * (100 - hard) / 400).toFixed(2)}px)`;
    }
    ctx.beginPath();
    ctx.moveTo(pts[0].x, pts[0].y);
    if (pts.length === 1) ctx.lineTo(pts[0].x + 0.01, pts[0].y);
    // Quadratic smoothing through midpoints.
    for (let i = 1; i < pts.length - 1; i++) {
        const mx = (pts[i].x + pts[i + 1].x) / 2, my = (pts[i].y + pts[i + 1].y) / 2;
        ctx.quadraticCurveTo(pts[i].x, pts[i].y, mx, my);
    }
    if (pts.length > 1) ctx.lineTo(pts[pts.length - 1].x, pts[pts.length - 1].y);
    if (o.isClosed) ctx.closePath();
    ctx.stroke();
    ctx.filter = 'none';
}

// Deterministic pseudo-random numbers, so a spray looks the same on every redraw.
function seeded(seed) {
    let s = seed >>> 0 || 1;
    return () => { s = (s * 1664525 + 1013904223) >>> 0; return s / 4294967296; };
}

function sprayDots(ctx, pts, color, radius, density, fc) {
    const parts = fc.split(':');
    const grain = Math.max(0.5, num(parts[1], 1)), feather = num(parts[2], 0);
    const rnd = seeded(Math.round(pts[0].x * 31 + pts[0].y * 17 + pts.length));
    ctx.fillStyle = color;
    const count = Math.max(1, Math.round(density / 4));
    for (const p of pts) {
        for (let i = 0; i < count; i++) {
            const a = rnd() * Math.PI * 2, r = Math.sqrt(rnd()) * radius;
            ctx.globalAlpha = feather > 0 ? Math.max(0.1, 1 - (r / radius) * feather / 100) : 1;
            ctx.fillRect(p.x + Math.cos(a) * r, p.y + Math.sin(a) * r, grain, grain);
        }
    }
}

// A flat nib at a fixed angle: each step fills the quad swept by the nib.
function calligraphyStroke(ctx, pts, width, angleDeg, nib) {
    const a = angleDeg * Math.PI / 180, half = width * nib / 2;
    const dx = Math.cos(a) * half, dy = Math.sin(a) * half;
    ctx.beginPath();
    for (let i = 1; i < pts.length; i++) {
        const p = pts[i - 1], q = pts[i];
        ctx.moveTo(p.x - dx, p.y - dy); ctx.lineTo(p.x + dx, p.y + dy);
        ctx.lineTo(q.x + dx, q.y + dy); ctx.lineTo(q.x - dx, q.y - dy); ctx.closePath();
    }
    if (pts.length === 1) { ctx.rect(pts[0].x - 0.5, pts[0].y - half, 1, half * 2); }
    ctx.fill();
}

// ── Web-component mock-ups ──────────────────────────────────────────────

function drawWebComponent(ctx, o) {
    const x = num(o.x, 0), y = num(o.y, 0), w = num(o.width, 120), h = num(o.height, 36);
    const bg = o.backgroundColor || '#fff', border = o.borderColor || '#ccc', fg = o.textColor || '#333';
    const accent = o.accentColor || '#3b82f6', bw = num(o.borderWidth, 1), r = num(o.borderRadius, 4);
    const fs = num(o.fontSize, 14);
    const type = String(o.componentType || 'TextField');
    const label = o.label || '', value = o.value || '', ph = o.placeholder || '';
    const progress = Math.max(0, Math.min(100, num(o.progress, 50))) / 100;
    ctx.font = `${fs}px sans-serif`;
    ctx.textBaseline = 'middle';
    ctx.textAlign = 'left';
    const box = (bx, by, bwid, bht, rad, fill, stroke) => {
        roundRectPath(ctx, bx, by, bwid, bht, rad);
        if (fill) { ctx.fillStyle = fill; ctx.fill(); }
        if (stroke && bw > 0) {
            ctx.lineWidth = bw; ctx.strokeStyle = stroke;
            ctx.setLineDash(dashFor(o.borderStyle, bw)); ctx.stroke(); ctx.setLineDash([]);
        }
    };
    const text = (t, tx, ty, color, align) => {
        ctx.fillStyle = color; ctx.textAlign = align || 'left'; ctx.fillText(t, tx, ty); ctx.textAlign = 'left';
    };
    const cy = y + h / 2;
    const field = () => {
        box(x, y, w, h, r, bg, border);
        text(value || ph, x + 8, cy, value ? fg : '#999');
    };
    switch (type) {
        case 'Checkbox': {
            const s = Math.min(h, fs + 4);
            box(x, cy - s / 2, s, s, Math.min(r, 3), o.isChecked ? accent : bg, o.isChecked ? accent : border);
            if (o.isChecked) {
                ctx.strokeStyle = '#fff'; ctx.lineWidth = Math.max(2, s / 8); ctx.beginPath();
                ctx.moveTo(x + s * 0.22, cy); ctx.lineTo(x + s * 0.42, cy + s * 0.2); ctx.lineTo(x + s * 0.78, cy - s * 0.22); ctx.stroke();
            }
            text(label, x + s + 8, cy, fg);
            break;
        }
        case 'Switch': {
            const sh = Math.min(h, fs + 8), sw = sh * 1.8;
            box(x, cy - sh / 2, sw, sh, sh / 2, o.isChecked ? accent : '#ccc', null);
            ctx.fillStyle = '#fff'; ctx.beginPath();
            ctx.arc(o.isChecked ? x + sw - sh / 2 : x + sh / 2, cy, sh / 2 - 3, 0, Math.PI * 2); ctx.fill();
            text(label, x + sw + 8, cy, fg);
            break;
        }
        case 'Slider': {
            const th = Math.max(4, h / 8);
            box(x, cy - th / 2, w, th, th / 2, '#ddd', null);
            box(x, cy - th / 2, w * progress, th, th / 2, accent, null);
            ctx.fillStyle = '#fff'; ctx.strokeStyle = accent; ctx.lineWidth = 2; ctx.beginPath();
            ctx.arc(x + w * progress, cy, Math.min(h / 2 - 1, 9), 0, Math.PI * 2); ctx.fill(); ctx.stroke();
            break;
        }
        case 'ProgressBar':
            box(x, y, w, h, r, '#e5e7eb', border);
            box(x, y, w * progress, h, r, accent, null);
            text(Math.round(progress * 100) + '%', x + w / 2, cy, fg, 'center');
            break;
        case 'Tab': {
            const opts = o.options && o.options.length ? o.options : [label || 'Tab 1', 'Tab 2'];
            const tw = w / opts.length;
            box(x, y, w, h, r, bg, border);
            opts.forEach((t, i) => {
                const sel = i === num(o.selectedIndex, 0);
                text(t, x + tw * i + tw / 2, cy, sel ? accent : fg, 'center');
                if (sel) { ctx.fillStyle = accent; ctx.fillRect(x + tw * i + 4, y + h - 3, tw - 8, 3); }
            });
            break;
        }
        case 'Dropdown': {
            const opts = o.options || [];
            box(x, y, w, h, r, bg, border);
            text(opts[num(o.selectedIndex, 0)] || value || ph || label, x + 8, cy, fg);
            text('▾', x + w - 8, cy, fg, 'right');
            break;
        }
        case 'Chip':
            box(x, y, w, h, h / 2, accent, null);
            text(label || value, x + w / 2, cy, '#fff', 'center');
            break;
        case 'Textarea':
            box(x, y, w, h, r, bg, border);
            ctx.textBaseline = 'top';
            wrapLines(ctx, value || ph, w - 16).forEach((l, i) => text(l, x + 8, y + 8 + i * fs * LINE_HEIGHT, value ? fg : '#999'));
            break;
        case 'DateSelector':
        case 'DateTimeSelector':
        case 'DateRangeSelector':
        case 'TimeSelector': {
            field();
            // A small calendar or clock glyph at the right end.
            const s = Math.min(h - 12, 16), ix = x + w - s - 8, iy = cy - s / 2;
            ctx.strokeStyle = fg; ctx.lineWidth = 1.5; ctx.beginPath();
            if (type === 'TimeSelector') {
                ctx.arc(ix + s / 2, cy, s / 2, 0, Math.PI * 2);
                ctx.moveTo(ix + s / 2, cy); ctx.lineTo(ix + s / 2, iy + 3); ctx.moveTo(ix + s / 2, cy); ctx.lineTo(ix + s - 4, cy);
            } else {
                ctx.rect(ix, iy + 2, s, s - 2); ctx.moveTo(ix, iy + 6); ctx.lineTo(ix + s, iy + 6);
            }
            ctx.stroke();
            break;
        }
        case 'ColorSelector':
            box(x, y, w, h, r, bg, border);
            box(x + 4, y + 4, h - 8, h - 8, 2, value && value.startsWith('#') ? value : accent, border);
            text(value || accent, x + h + 4, cy, fg);
            break;
        case 'Upload':
            box(x, y, w, h, r, bg, border);
            ctx.setLineDash([4, 3]); ctx.strokeStyle = border; ctx.strokeRect(x + 4, y + 4, w - 8, h - 8); ctx.setLineDash([]);
            text('⬆ ' + (label || 'Upload'), x + w / 2, cy, fg, 'center');
            break;
        case 'Icon':
            ctx.fillStyle = accent; ctx.beginPath(); ctx.arc(x + w / 2, cy, Math.min(w, h) / 2, 0, Math.PI * 2); ctx.fill();
            text(label ? label[0] : '★', x + w / 2, cy, '#fff', 'center');
            break;
        case 'Map':
        case 'Image':
            box(x, y, w, h, r, type === 'Map' ? '#dbeafe' : '#f3f4f6', border);
            ctx.strokeStyle = '#9ca3af'; ctx.lineWidth = 1; ctx.beginPath();
            ctx.moveTo(x, y); ctx.lineTo(x + w, y + h); ctx.moveTo(x + w, y); ctx.lineTo(x, y + h); ctx.stroke();
            text(label || type, x + w / 2, cy, fg, 'center');
            break;
        default: {
            // Input, TextField: label above when there is room, then the field.
            if (label && h > fs * 2.6) {
                ctx.textBaseline = 'top';
                text(label, x, y, fg);
                ctx.textBaseline = 'middle';
                const top = y + fs * 1.4;
                box(x, top, w, h - fs * 1.4, r, bg, border);
                text(value || ph, x + 8, top + (h - fs * 1.4) / 2, value ? fg : '#999');
            } else {
                box(x, y, w, h, r, bg, border);
                text(value || ph || label, x + 8, cy, value ? fg : '#999');
            }
        }
    }
}

// ── Layer compositing ───────────────────────────────────────────────────

const BLEND_NAMES = {
    normal: 'source-over', multiply: 'multiply', screen: 'screen', overlay: 'overlay', darken: 'darken',
    lighten: 'lighten', colordodge: 'color-dodge', colorburn: 'color-burn', softlight: 'soft-light',
    hardlight: 'hard-light', difference: 'difference', exclusion: 'exclusion'
};

function compositeOf(layer) {
    if (layer.composite) return layer.composite;
    const key = String(layer.blendMode || 'normal').toLowerCase().replace(/[-_ ]/g, '');
    return BLEND_NAMES[key] || 'source-over';
}

function fillBackground(ctx, background, w, h) {
    if (!background || background === 'transparent' || background === 'clear') return;
    ctx.fillStyle = background;
    ctx.fillRect(0, 0, w, h);
}

export function compositeLayers(ctx, layers, w, h, background) {
    fillBackground(ctx, background, w, h);
    for (const layer of layers || []) {
        if (!layer) continue;
        const visible = layer.visible ?? layer.isVisible ?? true;
        if (!visible) continue;
        const lc = renderLayer(layer, w, h);
        if (!lc) continue;
        ctx.save();
        ctx.globalAlpha = num(layer.opacity, 1);
        ctx.globalCompositeOperation = compositeOf(layer);
        ctx.drawImage(lc, 0, 0);
        ctx.restore();
    }
}

// One layer on its own canvas: objects, adjustments, smart filters, mask, then effects.
function renderLayer(layer, w, h) {
    const c = newCanvas(w, h);
    const ctx = ctx2d(c);
    drawObjects(ctx, layer.objects);
    const adj = layer.adjustments || layer.adj;
    if (adj) applyAdjustments(c, adj);
    for (const f of layer.smartFilters || []) applySmartFilter(c, f);
    if (layer.hasMask && layer.maskImageId) {
        const mask = images.get(layer.maskImageId);
        if (mask) applyMask(c, mask, num(layer.maskOffsetX, 0), num(layer.maskOffsetY, 0));
    }
    if (layer.effects) return applyEffects(c, layer.effects);
    return c;
}

// White mask pixels keep the layer, black hide it (luminance times mask alpha).
function applyMask(c, mask, ox, oy) {
    const m = newCanvas(c.width, c.height);
    const mctx = ctx2d(m);
    mctx.drawImage(mask, Math.round(ox), Math.round(oy));
    const md = mctx.getImageData(0, 0, m.width, m.height);
    const d = md.data;
    for (let i = 0; i < d.length; i += 4) {
        d[i + 3] = ((d[i] * 0.299 + d[i + 1] * 0.587 + d[i + 2] * 0.114) * d[i + 3]) / 255;
    }
    mctx.putImageData(md, 0, 0);
    const ctx = c.getContext('2d');
    ctx.save();
    ctx.globalCompositeOperation = 'destination-in';
    ctx.drawImage(m, 0, 0);
    ctx.restore();
}

// ── Adjustments (per pixel; blurs through ctx.filter) ──────────────────

function clamp255(v) {
    return v < 0 ? 0 : v > 255 ? 255 : v;
}

// Tone curve through the points (0–255 on both axes), as a 256-entry lookup table, or null.
function curveLut(points) {
    if (!points || points.length < 2) return null;
    const p = points.map(q => ({ x: num(q.x, 0), y: num(q.y, 0) })).sort((a, b) => a.x - b.x);
    const lut = new Uint8ClampedArray(256);
    // Monotone cubic (Fritsch–Carlson) so the curve does not overshoot between points.
    const n = p.length, d = [], m = [];
    for (let i = 0; i < n - 1; i++) d.push((p[i + 1].y - p[i].y) / Math.max(1e-6, p[i + 1].x - p[i].x));
    m.push(d[0]);
    for (let i = 1; i < n - 1; i++) m.push(d[i - 1] * d[i] <= 0 ? 0 : (d[i - 1] + d[i]) / 2);
    m.push(d[n - 2]);
    for (let i = 0; i < n - 1; i++) {
        if (d[i] === 0) { m[i] = 0; m[i + 1] = 0; continue; }
        const a = m[i] / d[i], b = m[i + 1] / d[i], s = a * a + b * b;
        if (s > 9) { const t = 3 / Math.sqrt(s); m[i] = t * a * d[i]; m[i + 1] = t * b * d[i]; }
    }
    let k = 0;
    for (let x = 0; x < 256; x++) {
        if (x <= p[0].x) { lut[x] = p[0].y; continue; }
        if (x >= p[n - 1].x) { lut[x] = p[n - 1].y; continue; }
        while (k < n - 2 && x > p[k + 1].x) k++;
        const h = p[k + 1].x - p[k].x, t = (x - p[k].x) / h;
        const t2 = t * t, t3 = t2 * t;
        lut[x] = (2 * t3 - 3 * t2 + 1) * p[k].y + (t3 - 2 * t2 + t) * h * m[k]
            + (-2 * t3 + 3 * t2) * p[k + 1].y + (t3 - t2) * h * m[k + 1];
    }
    return lut;
}

function rgbToHsl(r, g, b) {
    r /= 255; g /= 255; b /= 255;
    const max = Math.max(r, g, b), min = Math.min(r, g, b), l = (max + min) / 2;
    if (max === min) return [0, 0, l];
    const d = max - min, s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
    let h = max === r ? (g - b) / d + (g < b ? 6 : 0) : max === g ? (b - r) / d + 2 : (r - g) / d + 4;
    return [h / 6, s, l];
}

function hslToRgb(h, s, l) {
    if (s === 0) return [l * 255, l * 255, l * 255];
    const q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
    const f = t => {
        if (t < 0) t += 1; if (t > 1) t -= 1;
        if (t < 1 / 6) return p + (q - p) * 6 * t;
        if (t < 1 / 2) return q;
        if (t < 2 / 3) return p + (q - p) * (2 / 3 - t) * 6;
        return p;
    };
    return [f(h + 1 / 3) * 255, f(h) * 255, f(h - 1 / 3) * 255];
}

function applyAdjustments(c, a) {
    const ctx = ctx2d(c);
    const bright = num(a.brightness, 0), contrast = num(a.contrast, 0);
    const cr = num(a.cyanRed, 0), mg = num(a.magentaGreen, 0), yb = num(a.yellowBlue, 0);
    const hue = num(a.hue, 0), sat = num(a.saturation, 0), light = num(a.lightness, 0);
    const inB = num(a.levelsInputBlack, 0), inW = num(a.levelsInputWhite, 255), gamma = num(a.levelsGamma, 1) || 1;
    const outB = num(a.levelsOutputBlack, 0), outW = num(a.levelsOutputWhite, 255);
    const lRgb = curveLut(a.curvesRgb), lR = curveLut(a.curvesR), lG = curveLut(a.curvesG), lB = curveLut(a.curvesB);
    const levels = inB !== 0 || inW !== 255 || Math.abs(gamma - 1) > 0.001 || outB !== 0 || outW !== 255;
    const pixelWork = bright || contrast || cr || mg || yb || hue || sat || light || a.invert || a.grayscale
        || levels || lRgb || lR || lG || lB;
    if (pixelWork) {
        // One lookup table for brightness, contrast and levels (applied in that order).
        const tone = new Float32Array(256);
        const cf = (259 * (contrast * 2.55 + 255)) / (255 * (259 - contrast * 2.55));
        for (let v = 0; v < 256; v++) {
            let t = clamp255(v + bright);
            t = clamp255(cf * (t - 128) + 128);
            if (levels) {
                t = Math.max(0, Math.min(1, (t - inB) / Math.max(1, inW - inB)));
                t = outB + Math.pow(t, 1 / gamma) * (outW - outB);
            }
            tone[v] = t;
        }
        const img = ctx.getImageData(0, 0, c.width, c.height), d = img.data;
        const hsl = hue || sat || light, method = a.grayscaleMethod || 'desaturate';
        for (let i = 0; i < d.length; i += 4) {
            if (d[i + 3] === 0) continue;
            let r = tone[d[i]], g = tone[d[i + 1]], b = tone[d[i + 2]];
            if (cr || mg || yb) { r = clamp255(r + cr * 0.5); g = clamp255(g + mg * 0.5); b = clamp255(b + yb * 0.5); }
            if (hsl) {
                let [h, s, l] = rgbToHsl(r, g, b);
                h = (h + hue / 360 + 1) % 1;
                s = Math.max(0, Math.min(1, s * (1 + sat / 100)));
                l = light > 0 ? l + (1 - l) * light / 100 : l * (1 + light / 100);
                [r, g, b] = hslToRgb(h, s, l);
            }
            if (lR) r = lR[r | 0];
            if (lG) g = lG[g | 0];
            if (lB) b = lB[b | 0];
            if (lRgb) { r = lRgb[r | 0]; g = lRgb[g | 0]; b = lRgb[b | 0]; }
            if (a.invert) { r = 255 - r; g = 255 - g; b = 255 - b; }
            if (a.grayscale) {
                const y = method === 'average' ? (r + g + b) / 3
                    : method === 'luminosity' ? 0.21 * r + 0.72 * g + 0.07 * b
                        : (Math.max(r, g, b) + Math.min(r, g, b)) / 2;
                r = g = b = y;
            }
            d[i] = r; d[i + 1] = g; d[i + 2] = b;
        }
        ctx.putImageData(img, 0, 0);
    }
    const blur = num(a.gaussianBlur, 0);
    if (blur > 0) filterCanvas(c, `blur(${blur}px)`);
    const dist = num(a.motionBlurDistance, 0);
    if (dist > 0) motionBlur(c, num(a.motionBlurAngle, 0), dist);
}

function filterCanvas(c, filter) {
    const copy = newCanvas(c.width, c.height);
    copy.getContext('2d').drawImage(c, 0, 0);
    const ctx = c.getContext('2d');
    ctx.save();
    ctx.clearRect(0, 0, c.width, c.height);
    ctx.filter = filter;
    ctx.drawImage(copy, 0, 0);
    ctx.restore();
}

// Averages copies shifted along the angle (added up with 'lighter', each at 1/steps).
function motionBlur(c, angle, dist) {
    const copy = newCanvas(c.width, c.height);
    copy.getContext('2d').drawImage(c, 0, 0);
    const ctx = c.getContext('2d');
    const steps = Math.min(16, Math.max(2, Math.round(dist)));
    const dx = Math.cos(angle * Math.PI / 180), dy = Math.sin(angle * Math.PI / 180);
    ctx.save();
    ctx.clearRect(0, 0, c.width, c.height);
    ctx.globalCompositeOperation = 'lighter';
    ctx.globalAlpha = 1 / steps;
    for (let i = 0; i < steps; i++) {
        const t = (i / (steps - 1) - 0.5) * dist;
        ctx.drawImage(copy, dx * t, dy * t);
    }
    ctx.restore();
}

// ── Smart filters ───────────────────────────────────────────────────────

function param(p, keys, d) {
    for (const k of keys) if (p && p[k] !== undefined && p[k] !== null) return num(p[k], d);
    return d;
}

function applySmartFilter(c, f) {
    if (!f || f.enabled === false) return;
    const p = f.parameters || {};
    const out = newCanvas(c.width, c.height);
    const octx = ctx2d(out);
    octx.drawImage(c, 0, 0);
    switch (String(f.type || '')) {
        case 'GaussianBlur': filterCanvas(out, `blur(${param(p, ['radius', 'amount', 'strength'], 5)}px)`); break;
        case 'Sepia': filterCanvas(out, `sepia(${param(p, ['intensity', 'amount', 'strength'], 100)}%)`); break;
        case 'Grayscale': filterCanvas(out, `grayscale(${param(p, ['intensity', 'amount', 'strength'], 100)}%)`); break;
        case 'Invert': filterCanvas(out, 'invert(100%)'); break;
        case 'Sharpen': sharpen(out, param(p, ['amount', 'strength', 'intensity'], 50) / 100); break;
        case 'Noise': addNoise(out, param(p, ['amount', 'strength', 'intensity'], 20)); break;
        case 'Vignette': vignette(out, param(p, ['strength', 'amount', 'intensity'], 50) / 100); break;
        case 'Fog': fog(out, param(p, ['intensity', 'strength', 'amount'], 50) / 100); break;
        default: return;
    }
    let op = num(f.opacity, 1);
    if (op > 1) op /= 100;
    const ctx = c.getContext('2d');
    ctx.save();
    if (op >= 1 && (!f.blendMode || f.blendMode === 'normal')) {
        ctx.clearRect(0, 0, c.width, c.height);
        ctx.drawImage(out, 0, 0);
    } else {
        ctx.globalAlpha = Math.max(0, op);
        ctx.globalCompositeOperation = compositeOf({ blendMode: f.blendMode });
        ctx.drawImage(out, 0, 0);
    }
    ctx.restore();
}

function sharpen(c, amount) {
    const ctx = ctx2d(c), w = c.width, h = c.height;
    const src = ctx.getImageData(0, 0, w, h), s = src.data;
    const dst = ctx.createImageData(w, h), d = dst.data;
    for (let y = 0; y < h; y++) {
        for (let x = 0; x < w; x++) {
            const i = (y * w + x) * 4;
            for (let k = 0; k < 3; k++) {
                const up = y > 0 ? s[i - w * 4 + k] : s[i + k], dn = y < h - 1 ? s[i + w * 4 + k] : s[i + k];
                const lf = x > 0 ? s[i - 4 + k] : s[i + k], rt = x < w - 1 ? s[i + 4 + k] : s[i + k];
                d[i + k] = s[i + k] + amount * (4 * s[i + k] - up - dn - lf - rt);
            }
            d[i + 3] = s[i + 3];
        }
    }
    ctx.putImageData(dst, 0, 0);
}

function addNoise(c, amount) {
    const ctx = ctx2d(c), img = ctx.getImageData(0, 0, c.width, c.height), d = img.data;
    const rnd = seeded(12345), k = amount * 2.55;
    for (let i = 0; i < d.length; i += 4) {
        if (!d[i + 3]) continue;
        const n = (rnd() - 0.5) * k;
        d[i] += n; d[i + 1] += n; d[i + 2] += n;
    }
    ctx.putImageData(img, 0, 0);
}

function vignette(c, strength) {
    const ctx = c.getContext('2d'), w = c.width, h = c.height;
    const g = ctx.createRadialGradient(w / 2, h / 2, Math.min(w, h) * 0.3, w / 2, h / 2, Math.hypot(w, h) / 2);
    g.addColorStop(0, 'rgba(0,0,0,0)');
    g.addColorStop(1, `rgba(0,0,0,${Math.min(1, strength)})`);
    ctx.save();
    ctx.globalCompositeOperation = 'source-atop';
    ctx.fillStyle = g;
    ctx.fillRect(0, 0, w, h);
    ctx.restore();
}

function fog(c, intensity) {
    const ctx = c.getContext('2d'), w = c.width, h = c.height;
    const g = ctx.createLinearGradient(0, 0, 0, h);
    g.addColorStop(0, `rgba(255,255,255,${Math.min(1, intensity) * 0.3})`);
    g.addColorStop(1, `rgba(255,255,255,${Math.min(1, intensity) * 0.8})`);
    ctx.save();
    ctx.globalCompositeOperation = 'source-atop';
    ctx.fillStyle = g;
    ctx.fillRect(0, 0, w, h);
    ctx.restore();
}

// ── Layer effects (plain approximations) ────────────────────────────────

// The layer's alpha filled with one colour.
function silhouette(c, color) {
    const s = newCanvas(c.width, c.height), ctx = s.getContext('2d');
    ctx.drawImage(c, 0, 0);
    ctx.globalCompositeOperation = 'source-in';
    ctx.fillStyle = color;
    ctx.fillRect(0, 0, s.width, s.height);
    return s;
}

// Colour everywhere the layer is transparent.
function inverseSilhouette(c, color) {
    const s = newCanvas(c.width, c.height), ctx = s.getContext('2d');
    ctx.fillStyle = color;
    ctx.fillRect(0, 0, s.width, s.height);
    ctx.globalCompositeOperation = 'destination-out';
    ctx.drawImage(c, 0, 0);
    return s;
}

// Grows a silhouette by r pixels (copies around a circle).
function dilate(s, r) {
    if (r <= 0) return s;
    const out = newCanvas(s.width, s.height), ctx = out.getContext('2d');
    const rings = Math.max(1, Math.ceil(r / 3));
    for (let k = 1; k <= rings; k++) {
        const rr = r * k / rings, steps = Math.max(8, Math.ceil(rr * 2));
        for (let i = 0; i < steps; i++) {
            const a = i / steps * Math.PI * 2;
            ctx.drawImage(s, Math.cos(a) * rr, Math.sin(a) * rr);
        }
    }
    ctx.drawImage(s, 0, 0);
    return out;
}

function blurred(s, r) {
    if (r <= 0) return s;
    const out = newCanvas(s.width, s.height), ctx = out.getContext('2d');
    ctx.filter = `blur(${r}px)`;
    ctx.drawImage(s, 0, 0);
    return out;
}

function applyEffects(c, fx) {
    const w = c.width, h = c.height;
    const out = newCanvas(w, h), ctx = out.getContext('2d');
    const ds = fx.dropShadow, og = fx.outerGlow, ig = fx.innerGlow, st = fx.stroke, bv = fx.bevel;
    if (ds) {
        const sh = blurred(dilate(silhouette(c, ds.color || '#000'), num(ds.spread, 0)), num(ds.blur, 10) / 2);
        ctx.drawImage(sh, num(ds.offsetX, 5), num(ds.offsetY, 5));
    }
    if (og) {
        const size = num(og.size, 10);
        const glow = blurred(dilate(silhouette(c, og.color || '#fff'), size / 3), size / 2);
        ctx.globalAlpha = Math.min(1, num(og.opacity, 0.75));
        ctx.drawImage(glow, 0, 0);
        ctx.drawImage(glow, 0, 0);
        ctx.globalAlpha = 1;
    }
    const pos = st ? st.position || 'outside' : '';
    const sw = st ? num(st.width, 2) : 0;
    if (st && pos !== 'inside') {
        ctx.drawImage(dilate(silhouette(c, st.color || '#000'), pos === 'center' ? sw / 2 : sw), 0, 0);
    }
    ctx.drawImage(c, 0, 0);
    // Everything below draws inside the layer's own pixels only.
    const inside = (img, alpha) => {
        const t = newCanvas(w, h), tctx = t.getContext('2d');
        tctx.drawImage(c, 0, 0);
        tctx.globalCompositeOperation = 'source-in';
        tctx.globalAlpha = alpha;
        tctx.drawImage(img, 0, 0);
        ctx.drawImage(t, 0, 0);
    };
    if (ig) {
        const size = num(ig.size, 10);
        inside(blurred(dilate(inverseSilhouette(c, ig.color || '#fff'), size / 3), size / 2), Math.min(1, num(ig.opacity, 0.75)));
    }
    if (bv) {
        const depth = num(bv.depth, 3), soft = num(bv.softness, 2), a = num(bv.angle, 135) * Math.PI / 180;
        const lx = Math.cos(a), ly = -Math.sin(a);   // direction towards the light
        const shift = (img, dx, dy) => {
            const t = newCanvas(w, h);
            t.getContext('2d').drawImage(img, dx, dy);
            return blurred(t, soft);
        };
        inside(shift(inverseSilhouette(c, bv.highlightColor || '#fff'), -lx * depth, -ly * depth), 0.75);
        inside(shift(inverseSilhouette(c, bv.shadowColor || '#000'), lx * depth, ly * depth), 0.75);
    }
    if (st && pos !== 'outside') {
        inside(dilate(inverseSilhouette(c, st.color || '#000'), pos === 'center' ? sw / 2 : sw), 1);
    }
    return out;
}

// ── Shared small helpers ────────────────────────────────────────────────

function pt(p) {
    if (Array.isArray(p)) return { x: num(p[0], 0), y: num(p[1], 0) };
    return { x: num(p?.x ?? p?.X, 0), y: num(p?.y ?? p?.Y, 0) };
}

function pts(list) {
    return (list || []).map(pt);
}

function stateOf(canvas) {
    return editors.get(canvas) || null;
}

// How many screen pixels one canvas pixel takes (zoom and CSS size together).
function screenScale(st) {
    const r = st.canvas.getBoundingClientRect();
    return r.width > 0 && st.canvas.width > 0 ? r.width / st.canvas.width : 1;
}

function toCanvasXY(st, e) {
    const r = st.canvas.getBoundingClientRect();
    const sx = r.width ? st.canvas.width / r.width : 1, sy = r.height ? st.canvas.height / r.height : 1;
    return [(e.clientX - r.left) * sx, (e.clientY - r.top) * sy];
}

function isTypingTarget(t) {
    if (!t || !t.tagName) return false;
    const tag = t.tagName.toLowerCase();
    return tag === 'input' || tag === 'textarea' || tag === 'select' || t.isContentEditable;
}

// ── Setup ───────────────────────────────────────────────────────────────

export function init(canvas, overlay, w, h, dotNetRef, demoHost, fontsBaseUrl) {
    if (!canvas) return;
    if (editors.has(canvas)) dispose(canvas);
    if (fontsBaseUrl) fontsBase = new URL(fontsBaseUrl, document.baseURI).href;
    const st = {
        canvas, overlay: overlay || null, dotNetRef, demoHost: !!demoHost,
        tool: 'select', cursor: 'default', selected: null, snapshot: null,
        buf: null, guides: [], ants: null, listeners: [],
        chain: Promise.resolve(), pendingMove: null, pendingHover: null,
        down: false, panLast: null, hovered: false
    };
    st.root = canvas.closest('.rennedex-ie') || (canvas.parentElement && canvas.parentElement.parentElement) || canvas.parentElement || canvas;
    // Focusable, so keys keep reaching the editor after a canvas click while the pointer is elsewhere.
    if (!st.root.hasAttribute('tabindex')) st.root.tabIndex = -1;
    editors.set(canvas, st);
    resize(canvas, overlay, w, h);
    wireEvents(st);
}

export function resize(canvas, overlay, w, h) {
    const st = stateOf(canvas);
    w = Math.max(1, Math.round(num(w, canvas.width)));
    h = Math.max(1, Math.round(num(h, canvas.height)));
    if (canvas.width !== w) canvas.width = w;
    if (canvas.height !== h) canvas.height = h;
    if (overlay) {
        if (overlay.width !== w) overlay.width = w;
        if (overlay.height !== h) overlay.height = h;
    }
    if (st) {
        if (overlay) st.overlay = overlay;
        st.buf = newCanvas(w, h);
        st.snapshot = null;
        presentOverlay(st);
    }
}

export function dispose(canvas) {
    const st = stateOf(canvas);
    if (!st) return;
    for (const [el, type, fn, opts] of st.listeners) el.removeEventListener(type, fn, opts);
    st.listeners = [];
    if (st.ants && st.ants.timer) clearInterval(st.ants.timer);
    editors.delete(canvas);
    if (inlineEditor && inlineEditor.canvas === canvas) hideInlineTextEditor();
}

// ── Pointer, wheel and key events ───────────────────────────────────────

// .NET calls run one after another; moves and hovers queued meanwhile are merged into one call,
// the skipped positions going along as the batched list.
function enqueue(st, fn) {
    st.chain = st.chain.then(fn).catch(err => console.warn('rennedexImageEditor: .NET call failed', err));
}

function call(st, method, ...args) {
    return st.dotNetRef ? st.dotNetRef.invokeMethodAsync(method, ...args) : Promise.resolve();
}

function queueMove(st, x, y, shift) {
    if (st.pendingMove) {
        const m = st.pendingMove;
        m.batched.push([m.x, m.y]);
        m.x = x; m.y = y; m.shift = shift;
        return;
    }
    st.pendingMove = { x, y, shift, batched: [] };
    enqueue(st, () => {
        const m = st.pendingMove;
        st.pendingMove = null;
        return call(st, 'OnPointerMove', m.x, m.y, m.batched, m.shift);
    });
}

function queueHover(st, x, y) {
    if (st.pendingHover) { st.pendingHover.x = x; st.pendingHover.y = y; return; }
    st.pendingHover = { x, y };
    enqueue(st, () => {
        const m = st.pendingHover;
        st.pendingHover = null;
        return call(st, 'OnPointerHover', m.x, m.y);
    });
}

function listen(st, el, type, fn, opts) {
    if (!el) return;
    el.addEventListener(type, fn, opts);
    st.listeners.push([el, type, fn, opts]);
}

const MODIFIER_KEYS = new Set(['Control', 'Shift', 'Alt', 'Meta']);

function wireEvents(st) {
    const targets = [st.canvas, st.overlay].filter(Boolean);
    const onDown = e => {
        // A click away commits an open inline text edit first.
        const committed = inlineEditor && inlineEditor.canvas === st.canvas ? inlineEditor.commit() : null;
        const [x, y] = toCanvasXY(st, e);
        st.down = true;
        st.panLast = [e.clientX, e.clientY];
        try { e.target.setPointerCapture(e.pointerId); } catch { /* not capturable */ }
        if (e.button === 0) e.preventDefault();
        // Focus the editor root so its keys reach .NET.
        if (st.root && st.root.focus) st.root.focus({ preventScroll: true });
        enqueue(st, async () => {
            if (committed) await committed;
            return call(st, 'OnPointerDown', x, y, e.button | 0, e.shiftKey, e.ctrlKey || e.metaKey);
        });
    };
    const onMove = e => {
        const [x, y] = toCanvasXY(st, e);
        if (!st.down) { queueHover(st, x, y); hoverCursor(st, x, y); return; }
        if (st.tool === 'pan') {
            const dx = e.clientX - st.panLast[0], dy = e.clientY - st.panLast[1];
            st.panLast = [e.clientX, e.clientY];
            enqueue(st, () => call(st, 'OnPanDelta', dx, dy));
            return;
        }
        queueMove(st, x, y, e.shiftKey);
    };
    const onUp = e => {
        if (!st.down) return;
        st.down = false;
        const [x, y] = toCanvasXY(st, e);
        enqueue(st, () => call(st, 'OnPointerUp', x, y));
    };
    const onDbl = e => {
        const [x, y] = toCanvasXY(st, e);
        enqueue(st, () => call(st, 'OnDoubleClick', x, y));
    };
    for (const t of targets) {
        listen(st, t, 'pointerdown', onDown);
        listen(st, t, 'pointermove', onMove);
        listen(st, t, 'pointerup', onUp);
        listen(st, t, 'pointercancel', onUp);
        listen(st, t, 'dblclick', onDbl);
        t.style.touchAction = 'none';
    }
    const viewport = st.canvas.closest('.rennedex-ie-viewport') || (st.canvas.parentElement && st.canvas.parentElement.parentElement) || st.canvas;
    // Only Ctrl+wheel means something to the editor (zoom), so plain scrolling stays local.
    listen(st, viewport, 'wheel', e => {
        if (!(e.ctrlKey || e.metaKey)) return;
        e.preventDefault();
        enqueue(st, () => call(st, 'OnWheel', e.deltaY, true));
    }, { passive: false });
    listen(st, st.root, 'pointerenter', () => { st.hovered = true; });
    listen(st, st.root, 'pointerleave', () => { st.hovered = false; });
    const active = () => st.hovered || (st.root && st.root.contains(document.activeElement));
    listen(st, document, 'keydown', e => {
        if (!active() || isTypingTarget(e.target) || MODIFIER_KEYS.has(e.key)) return;
        const ctrl = e.ctrlKey || e.metaKey;
        const k = e.key;
        const onButton = e.target && e.target.tagName === 'BUTTON';
        if ((ctrl && /^[zyhacvjsI]$/.test(k)) || (k === ' ' && !onButton) || k.startsWith('Arrow') || k === 'Backspace' || k === 'Delete') {
            e.preventDefault();
        }
        enqueue(st, () => call(st, 'OnKeyDown', k, ctrl, e.shiftKey, e.altKey));
    });
    listen(st, document, 'keyup', e => {
        if (!active() || isTypingTarget(e.target) || MODIFIER_KEYS.has(e.key)) return;
        enqueue(st, () => call(st, 'OnKeyUp', e.key));
    });
}

// Resize/rotate cursors over the selection handles (Select tool only).
function hoverCursor(st, x, y) {
    if (st.tool !== 'select' || !st.selected) { st.canvas.style.cursor = st.cursor; setOverlayCursor(st); return; }
    const s = st.selected, hs = 10 / Math.min(1, screenScale(st) || 1);
    const cx = s.x + s.width / 2, cy = s.y + s.height / 2, a = -s.rotation * Math.PI / 180;
    const dx = x - cx, dy = y - cy;
    const lx = cx + dx * Math.cos(a) - dy * Math.sin(a), ly = cy + dx * Math.sin(a) + dy * Math.cos(a);
    let cur = st.cursor;
    if (s.mode === 'rotate' && Math.abs(lx - cx) < hs && Math.abs(ly - (s.y - 25)) < hs) cur = 'alias';
    if (s.mode === 'transform') {
        const hp = handlePoints(s);
        const names = ['nwse-resize', 'ns-resize', 'nesw-resize', 'ew-resize', 'ew-resize', 'nesw-resize', 'ns-resize', 'nwse-resize'];
        for (let i = 0; i < hp.length; i++) {
            if (Math.abs(lx - hp[i][0]) < hs && Math.abs(ly - hp[i][1]) < hs) { cur = names[i]; break; }
        }
    }
    st.canvas.style.cursor = cur;
    setOverlayCursor(st, cur);
}

function setOverlayCursor(st, cur) {
    if (st.overlay) st.overlay.style.cursor = cur || st.cursor;
}

export function getFileState() {
    return {
        hasHandle: !!fileHandle,
        fileName: fileHandle ? fileHandle.name : null,
        hasFileSystemAccess: typeof window.showSaveFilePicker === 'function'
    };
}

export function setActiveTool(canvas, name, cursor) {
    const st = stateOf(canvas);
    if (!st) return;
    st.tool = name || 'draw';
    st.cursor = cursor || 'default';
    canvas.style.cursor = st.cursor;
    setOverlayCursor(st);
}

// info: {x, y, width, height, rotation, mode} of the selected object, or null.
export function setSelectedObjectInfo(canvas, info) {
    const st = stateOf(canvas);
    if (!st) return;
    st.selected = info ? {
        x: num(info.x ?? info.X, 0), y: num(info.y ?? info.Y, 0),
        width: num(info.width ?? info.Width, 0), height: num(info.height ?? info.Height, 0),
        rotation: num(info.rotation ?? info.Rotation, 0), mode: info.mode ?? info.Mode ?? 'move'
    } : null;
}

// ── localStorage ────────────────────────────────────────────────────────

const PANEL_KEY = 'rennedex-ie-panels';
const BANNER_KEY = 'rennedex-ie-banners';

function lsGet(key) {
    try { return localStorage.getItem(key); } catch { return null; }
}

function lsSet(key, value) {
    try { localStorage.setItem(key, value); } catch { /* storage full or blocked */ }
}

export function savePanelState(json) { lsSet(PANEL_KEY, json); }
export function loadPanelState() { return lsGet(PANEL_KEY); }
export function saveBannerState(json) { lsSet(BANNER_KEY, json); }
export function loadBannerState() { return lsGet(BANNER_KEY); }
export function clearBannerState() { try { localStorage.removeItem(BANNER_KEY); } catch { /* blocked */ } }

// ── Render ──────────────────────────────────────────────────────────────

export function renderBatch(canvas, layers, w, h, background, grid, fastMode, channels) {
    const st = stateOf(canvas);
    if (st) st.last = [layers, w, h, background, grid, channels];
    if (canvas.width !== Math.round(w) || canvas.height !== Math.round(h)) resize(canvas, st ? st.overlay : null, w, h);
    const ctx = ctx2d(canvas);
    ctx.save();
    ctx.setTransform(1, 0, 0, 1, 0, 0);
    ctx.globalAlpha = 1;
    ctx.globalCompositeOperation = 'source-over';
    ctx.clearRect(0, 0, canvas.width, canvas.height);
    const snap = st && fastMode ? st.snapshot : null;
    if (snap && snap.w === canvas.width && snap.h === canvas.height) {
        // Drag in progress: layers below the dragged one come from the snapshot.
        ctx.drawImage(snap.below, 0, 0);
        compositeLayers(ctx, (layers || []).slice(snap.layerIdx), w, h, null);
    } else {
        compositeLayers(ctx, layers, w, h, background);
    }
    if (st) {
        // The plain picture (no channel view, grid or selection marks) for exports and pickers.
        if (!st.picture || st.picture.width !== canvas.width || st.picture.height !== canvas.height) st.picture = newCanvas(canvas.width, canvas.height);
        const pctx = ctx2d(st.picture);
        pctx.clearRect(0, 0, canvas.width, canvas.height);
        pctx.drawImage(canvas, 0, 0);
    }
    if (channels) applyChannels(canvas, channels);
    if (grid && num(grid.size, 0) >= 5) drawGrid(ctx, num(grid.size, 10), w, h, grid.color);
    if (st) drawSelectionMarks(ctx, st, layers);
    ctx.restore();
    // Edge distances belong to a drag; the full render after it removes them.
    if (st && !fastMode && st.edgeMarks) { st.edgeMarks = false; clearOverlay(canvas); }
}

// A web font that finishes loading after a render: draw the last batch again with it.
if (typeof document !== 'undefined' && document.fonts) {
    document.fonts.addEventListener('loadingdone', () => {
        for (const st of editors.values()) {
            if (st.last) { const [l, w, h, bg, grid, ch] = st.last; renderBatch(st.canvas, l, w, h, bg, grid, false, ch); }
        }
    });
}

function applyChannels(c, ch) {
    const ctx = ctx2d(c), img = ctx.getImageData(0, 0, c.width, c.height), d = img.data;
    const r = ch.r !== false, g = ch.g !== false, b = ch.b !== false, a = ch.a !== false;
    const single = [r, g, b].filter(Boolean).length === 1 && !a;
    for (let i = 0; i < d.length; i += 4) {
        if (single) {
            // One colour channel alone shows as grey levels, as image editors do.
            const v = r ? d[i] : g ? d[i + 1] : d[i + 2];
            d[i] = d[i + 1] = d[i + 2] = v;
        } else {
            if (!r) d[i] = 0;
            if (!g) d[i + 1] = 0;
            if (!b) d[i + 2] = 0;
        }
        if (!a) d[i + 3] = 255;
    }
    ctx.putImageData(img, 0, 0);
}

function isLightColor(color) {
    const m = /^#?([0-9a-f]{3}|[0-9a-f]{6})$/i.exec(String(color || '').trim());
    if (!m) return true;
    let hex = m[1];
    if (hex.length === 3) hex = hex.split('').map(c => c + c).join('');
    const v = parseInt(hex, 16);
    return ((v >> 16) * 0.299 + ((v >> 8) & 255) * 0.587 + (v & 255) * 0.114) > 128;
}

function drawGrid(ctx, size, w, h, bg) {
    ctx.save();
    ctx.strokeStyle = isLightColor(bg) ? 'rgba(0,0,0,0.15)' : 'rgba(255,255,255,0.2)';
    ctx.lineWidth = 1;
    ctx.beginPath();
    for (let x = size; x < w; x += size) { ctx.moveTo(Math.round(x) + 0.5, 0); ctx.lineTo(Math.round(x) + 0.5, h); }
    for (let y = size; y < h; y += size) { ctx.moveTo(0, Math.round(y) + 0.5); ctx.lineTo(w, Math.round(y) + 0.5); }
    ctx.stroke();
    ctx.restore();
}

function handlePoints(s) {
    const { x, y, width: w, height: h } = s;
    return [[x, y], [x + w / 2, y], [x + w, y], [x, y + h / 2], [x + w, y + h / 2], [x, y + h], [x + w / 2, y + h], [x + w, y + h]];
}

// Selection box and handles of every object sent with selected = true: a dashed box in move mode,
// 8 resize handles in transform mode, the rotate handle 25 px above the top in rotate mode;
// triangles and diamonds get their two corner handles. Sizes stay constant on screen.
function drawSelectionMarks(ctx, st, layers) {
    const k = 1 / (screenScale(st) || 1);
    for (const layer of layers || []) {
        if (!(layer.visible ?? layer.isVisible ?? true)) continue;
        for (const o of layer.objects || []) {
            if (!o || !o.selected) continue;
            const s = { x: num(o.x, 0), y: num(o.y, 0), width: num(o.width, 0), height: num(o.height, 0) };
            if (s.width < 0) { s.x += s.width; s.width = -s.width; }
            if (s.height < 0) { s.y += s.height; s.height = -s.height; }
            const mode = o.selectionMode || 'move';
            ctx.save();
            applyObjectTransform(ctx, { ...s, rotation: o.rotation });
            ctx.lineWidth = 1.5 * k;
            ctx.strokeStyle = '#1e88e5';
            ctx.setLineDash(mode === 'move' ? [5 * k, 3 * k] : []);
            ctx.strokeRect(s.x, s.y, s.width, s.height);
            ctx.setLineDash([]);
            const hs = 8 * k;
            const box = (px, py, round) => {
                ctx.beginPath();
                if (round) ctx.arc(px, py, hs / 2, 0, Math.PI * 2); else ctx.rect(px - hs / 2, py - hs / 2, hs, hs);
                ctx.fillStyle = '#fff'; ctx.fill(); ctx.stroke();
            };
            const st2 = String(o.shapeType || '').toLowerCase();
            // Shapes resize by their top-left and bottom-right corners (handles 9 and 10 in the C#).
            if (o.type === 'shape' && ['triangle', 'diamond', 'rectangle', 'ellipse'].includes(st2)) {
                box(s.x, s.y); box(s.x + s.width, s.y + s.height);
            } else if (mode === 'transform') {
                for (const [px, py] of handlePoints(s)) box(px, py);
            } else if (mode === 'rotate') {
                ctx.beginPath(); ctx.moveTo(s.x + s.width / 2, s.y); ctx.lineTo(s.x + s.width / 2, s.y - 25); ctx.stroke();
                box(s.x + s.width / 2, s.y - 25, true);
            }
            ctx.restore();
        }
    }
}

export function captureDragSnapshots(canvas, layers, w, h, background, objId, layerIdx) {
    const st = stateOf(canvas);
    if (!st) return;
    const idx = Math.max(0, Math.min((layers || []).length, layerIdx | 0));
    const below = newCanvas(w, h);
    compositeLayers(below.getContext('2d'), (layers || []).slice(0, idx), w, h, background);
    st.snapshot = { below, layerIdx: idx, objId, w: below.width, h: below.height };
}

export function clearDragSnapshots(canvas) {
    const st = stateOf(canvas);
    if (st) st.snapshot = null;
}

// Guides are kept and drawn on the overlay, so they never end up in an export.
export function renderGuides(canvas, guides, w, h) {
    const st = stateOf(canvas);
    if (!st) return;
    st.guides = (guides || []).map(g => ({
        horizontal: !!(g.isHorizontal ?? g.IsHorizontal), position: num(g.position ?? g.Position, 0), color: g.color || g.Color || '#00bcd4'
    }));
    presentOverlay(st);
}

export function drawRulers(hRuler, vRuler, docW, docH, zoom, panX, panY, offX, offY) {
    const st = [...editors.values()].find(s => s.root && ((hRuler && s.root.contains(hRuler)) || (vRuler && s.root.contains(vRuler))));
    const cr = st ? st.canvas.getBoundingClientRect() : null;
    const scale = cr && cr.width ? cr.width / num(docW, 1) : num(zoom, 1) || 1;
    const draw = (el, horizontal) => {
        if (!el) return;
        const r = el.getBoundingClientRect();
        const len = Math.max(1, Math.round(horizontal ? r.width : r.height)), thick = Math.max(1, Math.round(horizontal ? r.height : r.width));
        el.width = horizontal ? len : thick;
        el.height = horizontal ? thick : len;
        const ctx = el.getContext('2d');
        ctx.fillStyle = '#2b2b2b';
        ctx.fillRect(0, 0, el.width, el.height);
        // Screen position of document coordinate 0 along this ruler.
        const origin = cr ? (horizontal ? cr.left - r.left : cr.top - r.top) : (horizontal ? num(panX, 0) + num(offX, 0) : num(panY, 0) + num(offY, 0));
        const steps = [1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000];
        const step = steps.find(s => s * scale >= 50) || 5000;
        ctx.strokeStyle = '#888';
        ctx.fillStyle = '#bbb';
        ctx.font = '9px sans-serif';
        ctx.textBaseline = 'top';
        ctx.beginPath();
        const first = Math.floor(-origin / scale / step) * step;
        for (let v = first; (v * scale + origin) < len; v += step / 5) {
            const p = Math.round(v * scale + origin) + 0.5;
            const major = Math.abs(v / step - Math.round(v / step)) < 1e-6;
            const tl = major ? thick : thick / 3;
            if (horizontal) { ctx.moveTo(p, thick); ctx.lineTo(p, thick - tl); } else { ctx.moveTo(thick, p); ctx.lineTo(thick - tl, p); }
            if (major) {
                if (horizontal) ctx.fillText(String(Math.round(v)), p + 2, 1);
                else { ctx.save(); ctx.translate(1, p + 2); ctx.rotate(Math.PI / 2); ctx.fillText(String(Math.round(v)), 0, -thick + 2); ctx.restore(); }
            }
        }
        ctx.stroke();
    };
    draw(hRuler, true);
    draw(vRuler, false);
}

// Distances from the object's box to the four canvas edges, drawn on the overlay.
export function drawEdgeDistances(canvas, x, y, w, h, cw, ch) {
    const st = stateOf(canvas);
    if (!st) return;
    const ctx = st.buf.getContext('2d');
    ctx.clearRect(0, 0, st.buf.width, st.buf.height);
    const k = 1 / (screenScale(st) || 1);
    ctx.save();
    ctx.strokeStyle = '#e91e63';
    ctx.fillStyle = '#e91e63';
    ctx.lineWidth = k;
    ctx.setLineDash([4 * k, 3 * k]);
    ctx.font = `${11 * k}px sans-serif`;
    ctx.textAlign = 'center';
    ctx.textBaseline = 'middle';
    const cx = x + w / 2, cy = y + h / 2;
    const seg = (x1, y1, x2, y2, d) => {
        ctx.beginPath(); ctx.moveTo(x1, y1); ctx.lineTo(x2, y2); ctx.stroke();
        const label = String(Math.round(d)), tw = ctx.measureText(label).width + 6 * k;
        ctx.fillStyle = '#e91e63';
        ctx.fillRect((x1 + x2) / 2 - tw / 2, (y1 + y2) / 2 - 8 * k, tw, 16 * k);
        ctx.fillStyle = '#fff';
        ctx.fillText(label, (x1 + x2) / 2, (y1 + y2) / 2);
    };
    seg(0, cy, x, cy, x);
    seg(x + w, cy, cw, cy, cw - x - w);
    seg(cx, 0, cx, y, y);
    seg(cx, y + h, cx, ch, ch - y - h);
    ctx.restore();
    st.edgeMarks = true;
    presentOverlay(st);
}

// ── Image store ─────────────────────────────────────────────────────────

async function decodeBytes(bytes) {
    const blob = new Blob([bytes]);
    if (typeof createImageBitmap === 'function') {
        const bmp = await createImageBitmap(blob);
        const c = newCanvas(bmp.width, bmp.height);
        c.getContext('2d').drawImage(bmp, 0, 0);
        if (bmp.close) bmp.close();
        return c;
    }
    const url = URL.createObjectURL(blob);
    try { return await loadBase64(url); } finally { URL.revokeObjectURL(url); }
}

// bytes: Uint8Array of an image file. Returns [width, height].
export async function uploadImage(id, bytes) {
    const c = await decodeBytes(bytes);
    images.set(id, c);
    return [c.width, c.height];
}

export async function uploadImageFromBase64(id, b64) {
    if (!b64) return [0, 0];
    const c = await loadBase64(b64);
    images.set(id, c);
    return [c.width, c.height];
}

export function loadImageFromBase64(id, b64) {
    return uploadImageFromBase64(id, b64);
}

export function getImageAsBase64(id) {
    const c = images.get(id);
    return c ? canvasToBase64(c) : null;
}

export function exportImageAsBase64(id) {
    return getImageAsBase64(id);
}

export function removeImage(id) {
    images.delete(id);
}

// ── Overlay ─────────────────────────────────────────────────────────────
// Overlay drawings go to a buffer; the visible overlay is buffer + guides + marching ants.

function presentOverlay(st) {
    const ov = st.overlay;
    if (!ov) return;
    const ctx = ov.getContext('2d');
    ctx.setTransform(1, 0, 0, 1, 0, 0);
    ctx.clearRect(0, 0, ov.width, ov.height);
    if (st.buf) ctx.drawImage(st.buf, 0, 0);
    const k = 1 / (screenScale(st) || 1);
    for (const g of st.guides) {
        ctx.strokeStyle = g.color;
        ctx.lineWidth = k;
        ctx.beginPath();
        if (g.horizontal) { ctx.moveTo(0, g.position); ctx.lineTo(ov.width, g.position); } else { ctx.moveTo(g.position, 0); ctx.lineTo(g.position, ov.height); }
        ctx.stroke();
    }
    if (st.ants) {
        ctx.save();
        ctx.lineWidth = k;
        for (const [color, off] of [['#000', 0], ['#fff', 4]]) {
            ctx.strokeStyle = color;
            ctx.setLineDash([4 * k, 4 * k]);
            ctx.lineDashOffset = (st.ants.offset + off) * k;
            ctx.beginPath();
            for (const poly of st.ants.polys) {
                if (poly.length < 2) continue;
                ctx.moveTo(poly[0].x, poly[0].y);
                for (const p of poly.slice(1)) ctx.lineTo(p.x, p.y);
                ctx.closePath();
            }
            ctx.stroke();
        }
        ctx.restore();
    }
}

// Clears the buffer and returns its context (or null), for a fresh overlay drawing.
function overlayCtx(canvas) {
    const st = stateOf(canvas);
    if (!st || !st.buf) return null;
    const ctx = st.buf.getContext('2d');
    ctx.setTransform(1, 0, 0, 1, 0, 0);
    ctx.globalAlpha = 1;
    ctx.clearRect(0, 0, st.buf.width, st.buf.height);
    return ctx;
}

function overlayDone(canvas) {
    const st = stateOf(canvas);
    if (st) presentOverlay(st);
}

function overlayK(canvas) {
    const st = stateOf(canvas);
    return st ? 1 / (screenScale(st) || 1) : 1;
}

export function clearOverlay(canvas) {
    if (overlayCtx(canvas)) overlayDone(canvas);
}

export function drawOverlayRect(canvas, x, y, w, h) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const k = overlayK(canvas);
    ctx.fillStyle = 'rgba(30,136,229,0.08)';
    ctx.fillRect(x, y, w, h);
    ctx.lineWidth = k;
    ctx.setLineDash([4 * k, 4 * k]);
    ctx.strokeStyle = '#000';
    ctx.strokeRect(x, y, w, h);
    ctx.lineDashOffset = 4 * k;
    ctx.strokeStyle = '#fff';
    ctx.strokeRect(x, y, w, h);
    overlayDone(canvas);
}

export function drawOverlayShape(canvas, type, x, y, w, h, fill, stroke, sw, dash) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    ctx.globalAlpha = 0.7;
    drawShape(ctx, {
        shapeType: type, x, y, width: w, height: h, fillColor: fill, strokeColor: stroke,
        strokeWidth: sw, lineDash: dash, arrowEnd: 'arrow', arrowStart: 'none'
    });
    overlayDone(canvas);
}

export function drawOverlayPath(canvas, points, color, width, hardness, falloff) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const p = pts(points);
    if (p.length) {
        drawPath(ctx, { points: p, strokeColor: color, strokeWidth: width, hardness: num(hardness, 100), falloffCurve: falloff || 'linear' });
    }
    overlayDone(canvas);
}

// Gradient preview: a line from the foreground colour to the background colour.
export function drawOverlayLine(canvas, x1, y1, x2, y2, fg, bg) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const k = overlayK(canvas);
    ctx.lineWidth = 3 * k;
    ctx.strokeStyle = '#fff';
    ctx.beginPath(); ctx.moveTo(x1, y1); ctx.lineTo(x2, y2); ctx.stroke();
    ctx.lineWidth = k;
    ctx.strokeStyle = '#000';
    ctx.stroke();
    for (const [px, py, c] of [[x1, y1, fg], [x2, y2, bg]]) {
        ctx.beginPath(); ctx.arc(px, py, 5 * k, 0, Math.PI * 2);
        ctx.fillStyle = c || '#000'; ctx.fill(); ctx.strokeStyle = '#fff'; ctx.stroke();
    }
    overlayDone(canvas);
}

export function drawOverlayLasso(canvas, points, closing) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const p = pts(points), k = overlayK(canvas);
    if (p.length > 1) {
        ctx.lineWidth = k;
        ctx.setLineDash([4 * k, 4 * k]);
        ctx.strokeStyle = '#000';
        ctx.beginPath();
        ctx.moveTo(p[0].x, p[0].y);
        for (const q of p.slice(1)) ctx.lineTo(q.x, q.y);
        if (closing) ctx.closePath();
        ctx.stroke();
        ctx.lineDashOffset = 4 * k;
        ctx.strokeStyle = '#fff';
        ctx.stroke();
    }
    if (closing && p.length) {
        ctx.setLineDash([]);
        ctx.beginPath(); ctx.arc(p[0].x, p[0].y, 6 * k, 0, Math.PI * 2);
        ctx.fillStyle = 'rgba(30,136,229,0.5)'; ctx.fill(); ctx.strokeStyle = '#1e88e5'; ctx.stroke();
    }
    overlayDone(canvas);
}

export function drawOverlayCropRegion(canvas, x, y, w, h, cw, ch) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const k = overlayK(canvas);
    if (w < 0) { x += w; w = -w; }
    if (h < 0) { y += h; h = -h; }
    ctx.fillStyle = 'rgba(0,0,0,0.5)';
    ctx.beginPath();
    ctx.rect(0, 0, cw, ch);
    ctx.rect(x, y, w, h);
    ctx.fill('evenodd');
    ctx.strokeStyle = '#fff';
    ctx.lineWidth = k;
    ctx.strokeRect(x, y, w, h);
    ctx.strokeStyle = 'rgba(255,255,255,0.5)';
    ctx.beginPath();
    for (let i = 1; i < 3; i++) {
        ctx.moveTo(x + w * i / 3, y); ctx.lineTo(x + w * i / 3, y + h);
        ctx.moveTo(x, y + h * i / 3); ctx.lineTo(x + w, y + h * i / 3);
    }
    ctx.stroke();
    overlayDone(canvas);
}

// nodes: [{x, y, cp1X, cp1Y, cp2X, cp2Y, isSmooth}]; (x, y) is the pointer, joined to the last node.
export function drawPenPreview(canvas, nodes, x, y, color, width) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const k = overlayK(canvas);
    const n = (nodes || []).map(q => ({
        x: num(q.x ?? q.X, 0), y: num(q.y ?? q.Y, 0),
        cp1x: q.cp1X ?? q.cp1x ?? q.Cp1X ?? null, cp1y: q.cp1Y ?? q.cp1y ?? q.Cp1Y ?? null,
        cp2x: q.cp2X ?? q.cp2x ?? q.Cp2X ?? null, cp2y: q.cp2Y ?? q.cp2y ?? q.Cp2Y ?? null
    }));
    if (n.length) {
        ctx.strokeStyle = color || '#000';
        ctx.lineWidth = Math.max(1, num(width, 2));
        ctx.lineCap = 'round';
        ctx.lineJoin = 'round';
        if (n.length > 1) { traceBezier(ctx, n, false); ctx.stroke(); }
        const last = n[n.length - 1];
        ctx.setLineDash([4 * k, 4 * k]);
        ctx.lineWidth = k;
        ctx.beginPath();
        ctx.moveTo(last.x, last.y);
        if (last.cp2x !== null) ctx.quadraticCurveTo(last.cp2x, last.cp2y, x, y); else ctx.lineTo(x, y);
        ctx.stroke();
        ctx.setLineDash([]);
        for (const q of n) {
            ctx.strokeStyle = '#1e88e5';
            for (const [cx, cy] of [[q.cp1x, q.cp1y], [q.cp2x, q.cp2y]]) {
                if (cx === null || cy === null) continue;
                ctx.beginPath(); ctx.moveTo(q.x, q.y); ctx.lineTo(cx, cy); ctx.stroke();
                ctx.beginPath(); ctx.arc(cx, cy, 3 * k, 0, Math.PI * 2); ctx.fillStyle = '#1e88e5'; ctx.fill();
            }
            ctx.fillStyle = '#fff';
            ctx.fillRect(q.x - 4 * k, q.y - 4 * k, 8 * k, 8 * k);
            ctx.strokeRect(q.x - 4 * k, q.y - 4 * k, 8 * k, 8 * k);
        }
    }
    overlayDone(canvas);
}

export function drawCalligraphyOverlay(canvas, points, color, width, angle, nib) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    ctx.fillStyle = color || '#000';
    calligraphyStroke(ctx, pts(points), num(width, 2), num(angle, 45), num(nib, 1));
    overlayDone(canvas);
}

export function drawSprayOverlay(canvas, points, color, radius, density, grain, feather) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const p = pts(points);
    if (p.length) sprayDots(ctx, p, color || '#000', num(radius, 10), num(density, 50), `spray:${num(grain, 1)}:${num(feather, 0)}`);
    overlayDone(canvas);
}

function crosshair(ctx, x, y, r, k) {
    ctx.lineWidth = 1.5 * k;
    for (const c of ['#000', '#fff']) {
        ctx.strokeStyle = c;
        ctx.beginPath();
        ctx.arc(x, y, r, 0, Math.PI * 2);
        ctx.moveTo(x - r - 4 * k, y); ctx.lineTo(x + r + 4 * k, y);
        ctx.moveTo(x, y - r - 4 * k); ctx.lineTo(x, y + r + 4 * k);
        ctx.stroke();
        ctx.lineWidth = 0.75 * k;
    }
}

export function drawCloneSourceIndicator(canvas, x, y, size) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    crosshair(ctx, x, y, Math.max(2, num(size, 20) / 2), overlayK(canvas));
    overlayDone(canvas);
}

export function drawCloneStampPreview(canvas, x, y, sx, sy, size) {
    const ctx = overlayCtx(canvas);
    if (!ctx) return;
    const k = overlayK(canvas), r = Math.max(2, num(size, 20) / 2);
    crosshair(ctx, sx, sy, r, k);
    ctx.strokeStyle = '#1e88e5';
    ctx.lineWidth = 1.5 * k;
    ctx.beginPath(); ctx.arc(x, y, r, 0, Math.PI * 2); ctx.stroke();
    overlayDone(canvas);
}

// Accepts one polygon ([{x, y}] or [[x, y]]) or a list of polygons.
export function startMarchingAnts(canvas, data) {
    const st = stateOf(canvas);
    if (!st) return;
    const list = data || [];
    const first = list[0];
    const isPolyList = Array.isArray(first) && (typeof first[0] === 'object' && first[0] !== null);
    const polys = (isPolyList ? list : [list]).map(pts).filter(p => p.length >= 2);
    if (st.ants && st.ants.timer) clearInterval(st.ants.timer);
    if (!polys.length) { st.ants = null; presentOverlay(st); return; }
    st.ants = { polys, offset: 0, timer: 0 };
    st.ants.timer = setInterval(() => {
        if (!st.ants || !document.contains(st.canvas)) { clearInterval(st.ants ? st.ants.timer : 0); return; }
        st.ants.offset = (st.ants.offset + 1) % 8;
        presentOverlay(st);
    }, 120);
    presentOverlay(st);
}

export function stopMarchingAnts(canvas) {
    for (const st of editors.values()) {
        if (canvas && st.canvas !== canvas) continue;
        if (st.ants && st.ants.timer) clearInterval(st.ants.timer);
        st.ants = null;
        presentOverlay(st);
    }
}

// ── Thumbnails (data URLs) ──────────────────────────────────────────────

// Draws src scaled to fit tw × th, centred, over a checkerboard when transparent is shown.
function fitInto(src, tw, th, checker) {
    const t = newCanvas(tw, th), ctx = t.getContext('2d');
    if (checker) {
        for (let y = 0; y < th; y += 4) for (let x = 0; x < tw; x += 4) {
            ctx.fillStyle = ((x + y) / 4) % 2 ? '#ccc' : '#fff';
            ctx.fillRect(x, y, 4, 4);
        }
    }
    const s = Math.min(tw / src.width, th / src.height);
    ctx.imageSmoothingQuality = 'high';
    ctx.drawImage(src, (tw - src.width * s) / 2, (th - src.height * s) / 2, src.width * s, src.height * s);
    return t;
}

export function renderLayerThumbnail(canvas, objects, w, h, tw, th, tint) {
    const c = newCanvas(w, h);
    drawObjects(ctx2d(c), objects);
    if (tint) applyAdjustments(c, tint);
    return fitInto(c, tw || 28, th || 28, true).toDataURL('image/png');
}

export function captureCanvasThumbnail(canvas, tw, th) {
    if (!canvas || !canvas.width) return null;
    return fitInto(pictureOf(canvas) || canvas, tw || 48, th || 36, false).toDataURL('image/png');
}

// [R, G, B, A] grey-level thumbnails of the rendered canvas.
export function generateChannelThumbnails(canvas, size) {
    if (!canvas || !canvas.width) return null;
    const s = size || 28;
    const small = fitInto(pictureOf(canvas) || canvas, s, s, false);
    const sctx = ctx2d(small), src = sctx.getImageData(0, 0, s, s);
    return [0, 1, 2, 3].map(ch => {
        const out = newCanvas(s, s), octx = out.getContext('2d'), img = octx.createImageData(s, s);
        for (let i = 0; i < src.data.length; i += 4) {
            const v = src.data[i + ch];
            img.data[i] = img.data[i + 1] = img.data[i + 2] = v;
            img.data[i + 3] = 255;
        }
        octx.putImageData(img, 0, 0);
        return out.toDataURL('image/png');
    });
}

function renderLayersTo(layers, w, h, background) {
    const c = newCanvas(w, h);
    compositeLayers(ctx2d(c), layers, w, h, background);
    return c;
}

export function renderBannerThumbnail(canvas, layers, bw, bh, tw, th, background) {
    const c = renderLayersTo(layers, bw, bh, background);
    const t = newCanvas(tw, th);
    t.getContext('2d').drawImage(c, 0, 0, t.width, t.height);
    return t.toDataURL('image/png');
}

// ── Files ───────────────────────────────────────────────────────────────

function canvasBytes(c, mime, quality) {
    return new Promise((resolve, reject) => {
        c.toBlob(async blob => {
            if (!blob) { reject(new Error('encode failed: ' + mime)); return; }
            resolve(new Uint8Array(await blob.arrayBuffer()));
        }, mime, quality);
    });
}

// format: png, jpeg or webp. JPEG has no transparency, so it gets a white background.
export async function exportCanvas(canvas, format, quality) {
    const fmt = String(format || 'png').toLowerCase();
    const mime = fmt === 'jpeg' || fmt === 'jpg' ? 'image/jpeg' : fmt === 'webp' ? 'image/webp' : 'image/png';
    let src = pictureOf(canvas) || canvas;
    if (mime === 'image/jpeg') {
        src = newCanvas(canvas.width, canvas.height);
        const ctx = src.getContext('2d');
        ctx.fillStyle = '#fff';
        ctx.fillRect(0, 0, src.width, src.height);
        ctx.drawImage(pictureOf(canvas) || canvas, 0, 0);
    }
    return canvasBytes(src, mime, num(quality, 0.92));
}

export function exportBannerAsPng(canvas, layers, w, h, background) {
    return canvasBytes(renderLayersTo(layers, w, h, background), 'image/png');
}

export function downloadBlob(bytes, fileName, mime) {
    saveBlob(new Blob([bytes], { type: mime || 'application/octet-stream' }), fileName);
}

let fileHandle = null;    // File System Access handle from the last Save As

export async function saveToFileHandle(bytes) {
    if (!fileHandle) return false;
    try {
        const w = await fileHandle.createWritable();
        await w.write(bytes);
        await w.close();
        return true;
    } catch (e) {
        console.warn('rennedexImageEditor: save to file handle failed', e);
        return false;
    }
}

// Returns the saved file's name, or null when the user cancelled.
export async function saveAsWithPicker(bytes, fileName, description, ext, mime) {
    if (typeof window.showSaveFilePicker !== 'function') {
        downloadBlob(bytes, fileName, mime);
        return fileName;
    }
    const e = String(ext || '').startsWith('.') ? ext : '.' + (ext || 'bin');
    try {
        const handle = await window.showSaveFilePicker({
            suggestedName: fileName,
            types: [{ description: description || 'File', accept: { [mime || 'application/octet-stream']: [e] } }]
        });
        const w = await handle.createWritable();
        await w.write(bytes);
        await w.close();
        fileHandle = handle;
        return handle.name;
    } catch (err) {
        if (err && err.name === 'AbortError') return null;
        // Picker refused (e.g. an unsupported type): fall back to a download.
        console.warn('rennedexImageEditor: save picker failed, downloading instead', err);
        downloadBlob(bytes, fileName, mime);
        return fileName;
    }
}

// ── Inline text editor ──────────────────────────────────────────────────

let inlineEditor = null;   // { canvas, ta, dotNetRef, commit() }

// A textarea laid over the text object, inside the canvas's (zoomed) container so it scales with
// the canvas. Typing reports OnInlineTextChanged(text, height); Enter, Escape or leaving commit
// through OnInlineTextCommit(text, height); Shift+Enter inserts a newline.
export function showInlineTextEditor(canvas, id, x, y, w, h, text, family, size, weight, style, color, align, dotNetRef, autoFit) {
    hideInlineTextEditor();
    const parent = canvas && canvas.parentElement;
    if (!parent) return;
    if (getComputedStyle(parent).position === 'static') parent.style.position = 'relative';
    const cs = canvas.clientWidth && canvas.width ? canvas.clientWidth / canvas.width : 1;
    let fs = num(size, 24);
    if (autoFit && w > 0 && h > 0) fs = fitFontSize(ctx2d(newCanvas(1, 1)), { text, fontFamily: family, fontWeight: weight, fontStyle: style }, w, h);
    const ta = document.createElement('textarea');
    ta.className = 'rennedex-ie-inline-text';
    ta.value = text ?? '';
    ta.spellcheck = false;
    ta.dataset.objectId = id || '';
    Object.assign(ta.style, {
        position: 'absolute', zIndex: 50, margin: 0, padding: 0, border: '1px dashed #1e88e5', outline: 'none',
        background: 'transparent', resize: 'none', overflow: 'hidden', whiteSpace: 'pre-wrap', boxSizing: 'content-box',
        left: (canvas.offsetLeft + num(x, 0) * cs - 1) + 'px', top: (canvas.offsetTop + num(y, 0) * cs - 1) + 'px',
        width: Math.max(20, num(w, 200)) * cs + 'px', height: Math.max(fs * LINE_HEIGHT, num(h, 40)) * cs + 'px',
        font: fontString({ fontFamily: family, fontWeight: weight, fontStyle: style }, fs * cs),
        lineHeight: String(LINE_HEIGHT), color: color || '#000', textAlign: align || 'left'
    });
    parent.appendChild(ta);
    const heightNow = () => {
        if (!autoFit) {
            ta.style.height = 'auto';
            ta.style.height = Math.max(ta.scrollHeight, fs * LINE_HEIGHT * cs) + 'px';
        }
        return Math.ceil(ta.scrollHeight / cs);
    };
    heightNow();
    let pending = false, sending = Promise.resolve();
    const ed = {
        canvas, ta, dotNetRef, done: false, sent: null,
        commit() {
            if (ed.done) return ed.sent;
            ed.done = true;
            const value = ta.value, hh = heightNow();
            if (inlineEditor === ed) inlineEditor = null;
            ta.remove();
            ed.sent = sending.then(() => dotNetRef && dotNetRef.invokeMethodAsync('OnInlineTextCommit', value, hh))
                .catch(err => console.warn('rennedexImageEditor: text commit failed', err));
            return ed.sent;
        }
    };
    ta.addEventListener('input', () => {
        const hh = heightNow();
        if (pending || !dotNetRef) return;
        // One change call in flight at a time; the latest text goes with the next one.
        pending = true;
        sending = sending.then(() => {
            pending = false;
            return ed.done ? null : dotNetRef.invokeMethodAsync('OnInlineTextChanged', ta.value, Math.max(hh, heightNow()));
        }).catch(err => console.warn('rennedexImageEditor: text change failed', err));
    });
    ta.addEventListener('keydown', e => {
        e.stopPropagation();
        if ((e.key === 'Enter' && !e.shiftKey) || e.key === 'Escape') { e.preventDefault(); ed.commit(); }
    });
    ta.addEventListener('blur', () => ed.commit());
    inlineEditor = ed;
    requestAnimationFrame(() => { ta.focus(); ta.select(); });
}

// Removes the editor without a callback (the C# side has already ended the edit).
export function hideInlineTextEditor() {
    if (!inlineEditor) return;
    const ed = inlineEditor;
    inlineEditor = null;
    ed.done = true;
    ed.ta.remove();
}

// ── Fonts ───────────────────────────────────────────────────────────────

const GENERIC_FONTS = ['sans-serif', 'serif', 'monospace', 'cursive', 'Arial', 'Helvetica', 'Georgia',
    'Times New Roman', 'Courier New', 'Verdana', 'Trebuchet MS', 'Tahoma'];
const fontLinks = new Map();   // CSS url -> Promise<boolean> (stylesheet loaded)

function cssLink(url) {
    if (!fontLinks.has(url)) {
        fontLinks.set(url, new Promise(resolve => {
            const link = document.createElement('link');
            link.rel = 'stylesheet';
            link.href = url;
            link.onload = () => resolve(true);
            link.onerror = () => { fontLinks.delete(url); link.remove(); resolve(false); };
            document.head.appendChild(link);
        }));
    }
    return fontLinks.get(url);
}

async function fontReady(family, weight) {
    try {
        const faces = await document.fonts.load(`${weight || 400} 16px ${quoteFamily(family)}`);
        return faces.length > 0;
    } catch {
        return false;
    }
}

// Loads a family from the web-font stand-in → {success, url}; url is the CSS address.
export async function loadGoogleFont(family, weight) {
    if (!fontsBase || !family) return { success: false, url: null };
    const w = String(weight || '400');
    const url = `${fontsBase}css2?family=${encodeURIComponent(family).replace(/%20/g, '+')}:wght@${w}`;
    if (!(await cssLink(url))) return { success: false, url: null };
    const ok = await fontReady(family, w);
    return { success: ok, url: ok ? url : null };
}

// url is either a stylesheet (as loadGoogleFont returns) or a font file.
export async function loadWebFont(name, url) {
    if (!name || !url) return false;
    try {
        if (/css2?\?|\.css(\?|$)/i.test(url)) {
            if (!(await cssLink(new URL(url, document.baseURI).href))) return false;
            return await fontReady(name, 400) || document.fonts.check(`16px ${quoteFamily(name)}`);
        }
        const face = new FontFace(name, `url("${new URL(url, document.baseURI).href}")`);
        await face.load();
        document.fonts.add(face);
        return true;
    } catch (e) {
        console.warn('rennedexImageEditor: font load failed', name, e);
        return false;
    }
}

// ── Font picker ─────────────────────────────────────────────────────────

let fontPicker = null;   // { el, close(revert) }
let fontListCache = null;

async function fetchFontList() {
    if (fontListCache) return fontListCache;
    if (!fontsBase) return [];
    try {
        const r = await fetch(`${fontsBase}webfonts`);
        if (!r.ok) return [];
        const data = await r.json();
        fontListCache = (data.items || []).map(i => i.family).filter(Boolean);
        return fontListCache;
    } catch {
        return [];
    }
}

// anchorRect: {left, top, bottom, right} in screen pixels. Hover previews, click selects, the
// name + URL row loads a custom font. Escape or a click outside closes (undoing a preview).
export async function showFontPicker(anchorRect, family, dotNetRef, apiKey, container) {
    hideFontPicker();
    const el = document.createElement('div');
    el.className = 'rennedex-ie-font-picker';
    Object.assign(el.style, {
        position: 'fixed', zIndex: 1000, width: '240px', maxHeight: '320px', display: 'flex', flexDirection: 'column',
        background: 'var(--isa-ie-surface, #2b2b2b)', color: 'var(--isa-ie-text, #eee)',
        border: '1px solid var(--isa-ie-surface-border, #555)', borderRadius: '6px', boxShadow: '0 6px 18px rgba(0,0,0,0.4)',
        font: '13px sans-serif'
    });
    const search = document.createElement('input');
    search.type = 'search';
    search.placeholder = 'Search fonts';
    search.className = 'rennedex-ie-font-picker-search';
    Object.assign(search.style, { margin: '6px', padding: '4px 6px' });
    const list = document.createElement('div');
    list.className = 'rennedex-ie-font-picker-list';
    Object.assign(list.style, { overflowY: 'auto', flex: '1 1 auto', minHeight: '60px' });
    const manual = document.createElement('div');
    manual.className = 'rennedex-ie-font-picker-manual';
    Object.assign(manual.style, { display: 'flex', gap: '4px', padding: '6px', borderTop: '1px solid rgba(128,128,128,0.4)' });
    const nameIn = document.createElement('input'), urlIn = document.createElement('input'), loadBtn = document.createElement('button');
    nameIn.placeholder = 'Name'; urlIn.placeholder = 'Font or CSS URL'; loadBtn.textContent = 'Load'; loadBtn.type = 'button';
    nameIn.style.width = '70px'; urlIn.style.flex = '1'; urlIn.style.minWidth = '0';
    manual.append(nameIn, urlIn, loadBtn);
    el.append(search, list, manual);
    (container || document.body).appendChild(el);

    // Below the anchor, or above it when there is no room.
    const a = anchorRect || {};
    const left = Math.max(4, Math.min(num(a.left, 0), window.innerWidth - 244));
    el.style.left = left + 'px';
    if (num(a.bottom, 0) + 320 > window.innerHeight && num(a.top, 0) > 320) el.style.bottom = (window.innerHeight - num(a.top, 0) + 2) + 'px';
    else el.style.top = (num(a.bottom, 0) + 2) + 'px';

    const original = family;
    let previewed = false, chain = Promise.resolve();
    const send = (method, ...args) => {
        chain = chain.then(() => dotNetRef && dotNetRef.invokeMethodAsync(method, ...args))
            .catch(err => console.warn('rennedexImageEditor: font picker call failed', err));
        return chain;
    };
    const close = revert => {
        if (fontPicker !== picker) return;
        fontPicker = null;
        document.removeEventListener('pointerdown', outside, true);
        document.removeEventListener('keydown', onKey, true);
        el.remove();
        if (revert && previewed) send('OnFontPickerPreview', original, GENERIC_FONTS.includes(original));
    };
    const outside = e => { if (!el.contains(e.target)) close(true); };
    const onKey = e => { if (e.key === 'Escape') { e.stopPropagation(); close(true); } };
    const picker = { el, close };
    fontPicker = picker;
    setTimeout(() => document.addEventListener('pointerdown', outside, true), 0);
    document.addEventListener('keydown', onKey, true);

    let hoverTimer = 0;
    const item = (fam, generic) => {
        const d = document.createElement('div');
        d.className = 'rennedex-ie-font-picker-item' + (fam === original ? ' active' : '');
        d.textContent = fam;
        d.title = fam;
        Object.assign(d.style, { padding: '4px 10px', cursor: 'pointer', fontWeight: fam === original ? 'bold' : 'normal', whiteSpace: 'nowrap' });
        if (generic) d.style.fontFamily = quoteFamily(fam);
        d.addEventListener('pointerenter', () => {
            d.style.background = 'rgba(128,128,128,0.3)';
            clearTimeout(hoverTimer);
            hoverTimer = setTimeout(() => { previewed = true; send('OnFontPickerPreview', fam, generic); }, 150);
        });
        d.addEventListener('pointerleave', () => { d.style.background = ''; clearTimeout(hoverTimer); });
        d.addEventListener('click', () => { clearTimeout(hoverTimer); close(false); send('OnFontPickerSelect', fam, generic); });
        return d;
    };
    let webFamilies = [];
    const fill = () => {
        const q = search.value.trim().toLowerCase();
        list.replaceChildren();
        const add = (title, fams, generic) => {
            const shown = fams.filter(f => !q || f.toLowerCase().includes(q));
            if (!shown.length) return;
            const h = document.createElement('div');
            h.textContent = title;
            Object.assign(h.style, { padding: '4px 8px', fontSize: '11px', opacity: 0.7, textTransform: 'uppercase' });
            list.appendChild(h);
            for (const f of shown) list.appendChild(item(f, generic));
        };
        add('Web fonts', webFamilies, false);
        add('System', GENERIC_FONTS, true);
    };
    search.addEventListener('input', fill);
    search.addEventListener('keydown', e => {
        if (e.key === 'Enter') { const first = list.querySelector('.rennedex-ie-font-picker-item'); if (first) first.click(); }
    });
    loadBtn.addEventListener('click', async () => {
        const name = nameIn.value.trim(), url = urlIn.value.trim();
        if (!name || !url) return;
        loadBtn.disabled = true;
        const ok = await loadWebFont(name, url);
        loadBtn.disabled = false;
        if (!ok) { urlIn.style.outline = '1px solid #e53935'; return; }
        close(false);
        send('OnFontPickerManualLoad', name, url);
    });
    fill();
    search.focus();
    webFamilies = await fetchFontList();
    if (fontPicker === picker) fill();
}

export function hideFontPicker() {
    if (fontPicker) fontPicker.close(false);
}

// ── DOM helpers ─────────────────────────────────────────────────────────

export function clickElement(el) {
    if (el && el.click) el.click();
}

export function focusElement(el) {
    if (!el || !el.focus) return;
    el.focus();
    if (el.select) el.select();
}

export function scrollElement(el, dx) {
    if (el && el.scrollBy) el.scrollBy({ left: num(dx, 0), behavior: 'smooth' });
}

export function getElementDimensions(el) {
    if (!el || !el.getBoundingClientRect) return [0, 0];
    const r = el.getBoundingClientRect();
    return [r.width, r.height];
}

export function getElementScreenRect(el) {
    if (!el || !el.getBoundingClientRect) return [0, 0, 0, 0];
    const r = el.getBoundingClientRect();
    return [r.left, r.top, r.width, r.height];
}

// Reports the pointer's clientY to OnDividerDrag until release (OnDividerDragEnd). The reference
// is created per drag by the C# side, so it is released here at the end.
export function startDividerDrag(el, dotNetRef) {
    if (!dotNetRef) return;
    let busy = false, lastY = null;
    const move = e => {
        lastY = e.clientY;
        if (busy) return;
        busy = true;
        const y = lastY;
        dotNetRef.invokeMethodAsync('OnDividerDrag', y).catch(() => { }).finally(() => {
            busy = false;
            if (lastY !== y && lastY !== null) move({ clientY: lastY });
        });
    };
    const up = () => {
        document.removeEventListener('pointermove', move);
        document.removeEventListener('pointerup', up);
        document.removeEventListener('pointercancel', up);
        document.body.style.cursor = '';
        dotNetRef.invokeMethodAsync('OnDividerDragEnd').catch(() => { }).finally(() => {
            try { dotNetRef.dispose(); } catch { /* already gone */ }
        });
    };
    document.body.style.cursor = 'ns-resize';
    document.addEventListener('pointermove', move);
    document.addEventListener('pointerup', up);
    document.addEventListener('pointercancel', up);
}

export * from './rennedexImageEditorTools.js';
