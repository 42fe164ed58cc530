// rennedexBannerProducer.js: browser side of RennedexBannerProducer.
//
// Banners are drawn by the image editor's renderer (rennedexImageEditor.js) from the same layer payload
// (IsatSerializer.SerializeLayersForJs), and its image store holds the pictures of both components.
//
// Exports used by the C# side:
//   setup:    initProducer(canvas, overlay, w, h, dotNetRef), disposeProducer(canvas),
//             resize(canvas, overlay, w, h), setProducerCanvasSize(canvas, w, h)
//   render:   renderProducerCanvas(canvas, layers, w, h, background); from the editor:
//             renderBannerThumbnail(canvas, layers, w, h, tw, th, background) → data URL and
//             exportBannerAsPng(canvas, layers, w, h, background) → Uint8Array (both off-screen)
//   objects:  setProducerObjects(canvas, [{ id, objectType, x, y, width, height, rotation, zOrder }]),
//             highlightObject(canvas, id, objects), clearHighlight(canvas)
//   images:   from the editor: uploadImage(id, bytes) → [w, h], uploadImageFromBase64(id, b64 | data URI),
//             getImageAsBase64(id) → PNG base64
//   fonts:    from the editor: loadWebFont(name, url) → bool
//   files:    downloadBannersAsZip([{ name, bytes }], zipName) (JSZip, served locally); from the editor:
//             downloadBlob(bytes, fileName, mime)
//
// .NET callbacks: a click on the canvas calls OnObjectSelected(id, objectType) for the topmost object under
// the pointer, or OnObjectDeselected() when there is none; a double click on a text calls OnTextDoubleClick(id).

import { compositeLayers, downloadBlob } from './rennedexImageEditor.js';
import { loadJsZip } from './rennedexImageLibrary.js';

export {
    uploadImage, uploadImageFromBase64, getImageAsBase64, loadWebFont,
    renderBannerThumbnail, exportBannerAsPng, downloadBlob
} from './rennedexImageEditor.js';

const producers = new Map();   // main canvas -> { overlay, dotNetRef, objects, w, h, listeners }

export function initProducer(canvas, overlay, w, h, dotNetRef) {
    if (!canvas || !overlay || producers.has(canvas)) return;
    const st = { overlay, dotNetRef, objects: [], w, h, listeners: [] };
    producers.set(canvas, st);
    resize(canvas, overlay, w, h);
    const on = (type, handler) => {
        overlay.addEventListener(type, handler);
        st.listeners.push([type, handler]);
    };
    on('pointerdown', e => {
        if (e.button !== 0) return;
        const hit = hitTest(st, e);
        if (hit) st.dotNetRef.invokeMethodAsync('OnObjectSelected', hit.id, hit.objectType || '');
        else st.dotNetRef.invokeMethodAsync('OnObjectDeselected');
    });
    on('dblclick', e => {
        const hit = hitTest(st, e);
        if (hit && String(hit.objectType).toLowerCase() === 'text') st.dotNetRef.invokeMethodAsync('OnTextDoubleClick', hit.id);
    });
}

export function disposeProducer(canvas) {
    const st = producers.get(canvas);
    if (!st) return;
    for (const [type, handler] of st.listeners) st.overlay.removeEventListener(type, handler);
    producers.delete(canvas);
}

// The pixel buffers take the banner's own size; CSS scales the picture down.
export function resize(canvas, overlay, w, h) {
    for (const c of [canvas, overlay]) {
        if (!c) continue;
        c.width = Math.max(1, Math.round(w || 1));
        c.height = Math.max(1, Math.round(h || 1));
    }
}

export function setProducerCanvasSize(canvas, w, h) {
    const st = producers.get(canvas);
    if (st) { st.w = w; st.h = h; }
}

export function setProducerObjects(canvas, objects) {
    const st = producers.get(canvas);
    if (st) st.objects = objects || [];
}

export function renderProducerCanvas(canvas, layers, w, h, background) {
    const ctx = canvas.getContext('2d');
    ctx.clearRect(0, 0, canvas.width, canvas.height);
    compositeLayers(ctx, layers, w, h, background);
}

export function highlightObject(canvas, id, objects) {
    const st = producers.get(canvas);
    if (!st) return;
    if (objects) st.objects = objects;
    const o = st.objects.find(x => x.id === id);
    const ctx = st.overlay.getContext('2d');
    ctx.clearRect(0, 0, st.overlay.width, st.overlay.height);
    if (!o) return;
    // About 2 screen pixels wide however far CSS scales the canvas down.
    const scale = st.overlay.width / Math.max(1, st.overlay.getBoundingClientRect().width || st.overlay.width);
    ctx.save();
    ctx.translate(o.x + o.width / 2, o.y + o.height / 2);
    ctx.rotate((o.rotation || 0) * Math.PI / 180);
    ctx.lineWidth = 2 * scale;
    ctx.setLineDash([6 * scale, 4 * scale]);
    ctx.strokeStyle = '#6366f1';
    ctx.strokeRect(-o.width / 2, -o.height / 2, o.width, o.height);
    ctx.restore();
}

export function clearHighlight(canvas) {
    const st = producers.get(canvas);
    if (st) st.overlay.getContext('2d').clearRect(0, 0, st.overlay.width, st.overlay.height);
}

// Topmost object under the pointer: later objects are drawn over earlier ones; rotation is about the centre.
function hitTest(st, e) {
    const rect = st.overlay.getBoundingClientRect();
    if (!rect.width || !rect.height) return null;
    const px = (e.clientX - rect.left) * st.overlay.width / rect.width;
    const py = (e.clientY - rect.top) * st.overlay.height / rect.height;
    for (let i = st.objects.length - 1; i >= 0; i--) {
        const o = st.objects[i];
        const cx = o.x + o.width / 2, cy = o.y + o.height / 2;
        const a = -(o.rotation || 0) * Math.PI / 180;
        const dx = px - cx, dy = py - cy;
        const lx = dx * Math.cos(a) - dy * Math.sin(a), ly = dx * Math.sin(a) + dy * Math.cos(a);
        if (Math.abs(lx) <= Math.abs(o.width) / 2 && Math.abs(ly) <= Math.abs(o.height) / 2) return o;
    }
    return null;
}

export async function downloadBannersAsZip(entries, zipName) {
    const JSZip = await loadJsZip();
    const zip = new JSZip();
    for (const { name, bytes } of entries || []) zip.file(name, bytes);
    downloadBlob(await zip.generateAsync({ type: 'uint8array' }), zipName || 'banners.zip', 'application/zip');
}
