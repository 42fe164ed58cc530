// rennedexCarousel.js: browser side of RennedexCarousel.
//
// Track mode: the C# moves the track with a CSS transform; init reports the track's transitionend
// (OnTransitionEnd) so a continuous loop can snap back from the clone, and forceReflow flushes
// styles between the snap and the transition coming back on.
// Overlay mode: transitionSlides animates the named RennedexEffects on the leaving and the
// entering slide with the Web Animations API, then calls OnOverlayTransitionEnd.
// Marquee mode: initMarquee scrolls the track (items rendered twice) at speed px/s.
// GIF: exportGif captures each frame, encodes an animated GIF with gifenc, starts the download
// and calls NotifyExportProgress(percent) / NotifyExportComplete(blobUrl); triggerGifImport and
// importGifFromUrl decode a GIF with ImageDecoder into PNG object URLs and call
// NotifyGifImported(json) or NotifyGifImportFailed(message).
//
// Exports: init, forceReflow, initOverlay, transitionSlides, initMarquee, updateMarqueeSpeed,
// pauseMarquee, resumeMarquee, disposeMarquee, exportGif, triggerGifImport, importGifFromUrl,
// revokeGifUrls, dispose.

import { GIFEncoder, quantize, applyPalette } from '../lib/gifenc/gifenc.esm.js';

const HTML_TO_IMAGE = new URL('../lib/html-to-image/html-to-image.js', import.meta.url).href;

const refs = new Map();        // track or container id -> DotNetObjectReference
const listeners = new Map();   // track id -> transitionend handler on document
const marquees = new Map();    // marquee track id -> state
const gifUrls = new Map();     // container id -> object URLs of imported frames
const exportUrls = new Map();  // target id -> object URL of the last export

// ===== Track mode =====

// The listener sits on the document and matches the id, so it keeps working if Blazor
// replaces the track element.
export function init(trackId, dotNetRef) {
    refs.set(trackId, dotNetRef);
    if (listeners.has(trackId)) return;
    const handler = e => {
        if (e.target.id === trackId && e.propertyName === 'transform') {
            refs.get(trackId)?.invokeMethodAsync('OnTransitionEnd');
        }
    };
    document.addEventListener('transitionend', handler);
    listeners.set(trackId, handler);
}

export function forceReflow(id) {
    const el = document.getElementById(id);
    if (el) void el.offsetWidth;
}

// ===== Overlay mode =====

export function initOverlay(containerId, dotNetRef) {
    refs.set(containerId, dotNetRef);
}

// The state a slide enters from or leaves to. Water, rain and refraction fall back to a blurred
// fade, perspective to a turn about the vertical axis.
const BLUR_FADE = { filter: 'blur(8px)', opacity: 0 };
const OFF_STATES = {
    ZoomIn: { transform: 'scale(0.3)', opacity: 0 },
    ZoomOut: { transform: 'scale(0.3)', opacity: 0 },
    SlideInTop: { transform: 'translateY(-100%)' },
    SlideInBottom: { transform: 'translateY(100%)' },
    SlideInLeft: { transform: 'translateX(-100%)' },
    SlideInRight: { transform: 'translateX(100%)' },
    SlideOutTop: { transform: 'translateY(-100%)' },
    SlideOutBottom: { transform: 'translateY(100%)' },
    SlideOutLeft: { transform: 'translateX(-100%)' },
    SlideOutRight: { transform: 'translateX(100%)' },
    Perspective: { transform: 'perspective(800px) rotateY(90deg)', opacity: 0 },
    WaterRipple: BLUR_FADE,
    SeaWater: BLUR_FADE,
    Rain: BLUR_FADE,
    Refraction: BLUR_FADE
};

// Several effects combine: transforms and filters chain, opacity takes the lowest.
// Returns [off, on] keyframes, or null when nothing moves (None, Instant or an empty list).
function keyframes(effects) {
    const transforms = [], filters = [];
    let opacity = 1;
    for (const name of effects || []) {
        const s = OFF_STATES[name];
        if (!s) continue;
        if (s.transform) transforms.push(s.transform);
        if (s.filter) filters.push(s.filter);
        if (s.opacity !== undefined) opacity = Math.min(opacity, s.opacity);
    }
    if (!transforms.length && !filters.length && opacity === 1) return null;
    const off = {}, on = {};
    if (transforms.length) { off.transform = transforms.join(' '); on.transform = 'none'; }
    if (filters.length) { off.filter = filters.join(' '); on.filter = 'none'; }
    if (opacity !== 1) { off.opacity = opacity; on.opacity = 1; }
    return [off, on];
}

function animateSlide(el, effects, seconds, entering) {
    const frames = keyframes(effects);
    if (!frames) return null;
    const duration = effects.includes('Instant') ? 0 : Math.max(0, seconds || 0) * 1000;
    return el.animate(entering ? frames : [frames[1], frames[0]], { duration, easing: 'ease', fill: 'forwards' });
}

// Speeds are in seconds. The entering slide lies above the leaving one when it has an effect of
// its own, otherwise below it, so the leaving slide's exit reveals it.
export async function transitionSlides(containerId, fromId, toId, exitEffects, enterEffects, exitSpeed, enterSpeed) {
    const ref = refs.get(containerId);
    const from = document.getElementById(fromId);
    const to = document.getElementById(toId);
    const animations = [];
    if (from && to && from !== to) {
        const enter = animateSlide(to, enterEffects, enterSpeed, true);
        const exit = animateSlide(from, exitEffects, exitSpeed, false);
        to.style.visibility = 'visible';
        to.style.opacity = '1';
        to.style.zIndex = enter ? '2' : '0';
        for (const a of [enter, exit]) if (a) animations.push(a);
        await Promise.all(animations.map(a => a.finished.catch(() => { })));
    }
    try {
        if (ref) await ref.invokeMethodAsync('OnOverlayTransitionEnd');
    } finally {
        // By now the C# has moved the active class; the inline state is no longer needed.
        animations.forEach(a => a.cancel());
        if (to) to.style.visibility = to.style.opacity = to.style.zIndex = '';
    }
}

// ===== Marquee =====

// The C# renders the items twice, so one period is the distance from the first item to its
// copy. When one set is narrower than the viewport, extra copies (aria-hidden, marked
// data-marquee-clone) are appended so no gap shows; they are rebuilt when Blazor changes the items.
export function initMarquee(id, dotNetRef, speed, direction) {
    disposeMarquee(id);
    const track = document.getElementById(id);
    if (!track) return;
    const m = { track, speed, direction, offset: 0, last: 0, paused: false, dirty: true, period: 0, width: 0 };
    m.observer = new MutationObserver(records => {
        const own = n => n.nodeType === 1 && n.hasAttribute('data-marquee-clone');
        if (records.some(r => [...r.addedNodes, ...r.removedNodes].some(n => !own(n)))) m.dirty = true;
    });
    m.observer.observe(track, { childList: true });
    marquees.set(id, m);
    m.frame = requestAnimationFrame(t => tickMarquee(m, t));
}

function fillMarquee(m, originals, period, width) {
    m.track.querySelectorAll(':scope > [data-marquee-clone]').forEach(n => n.remove());
    const set = originals.slice(0, originals.length / 2);
    const copies = period > 0 ? Math.max(0, Math.ceil(width / period) - 1) : 0;
    for (let c = 0; c < copies; c++) {
        for (const item of set) {
            const clone = item.cloneNode(true);
            clone.setAttribute('aria-hidden', 'true');
            clone.setAttribute('data-marquee-clone', '');
            m.track.appendChild(clone);
        }
    }
    m.dirty = false;
    m.period = period;
    m.width = width;
}

function tickMarquee(m, now) {
    const dt = m.last ? Math.min(0.1, (now - m.last) / 1000) : 0;
    m.last = now;
    const originals = [...m.track.children].filter(n => !n.hasAttribute('data-marquee-clone'));
    const n = originals.length;
    if (n >= 2 && n % 2 === 0) {
        const period = originals[n / 2].offsetLeft - originals[0].offsetLeft;
        const width = m.track.parentElement.clientWidth;
        if (m.dirty || period !== m.period || width !== m.width) fillMarquee(m, originals, period, width);
        if (period > 0) {
            if (!m.paused) m.offset = (m.offset + Math.max(0, m.speed) * dt) % period;
            const x = m.direction === 'Right' ? m.offset - period : -m.offset;
            m.track.style.transform = `translateX(${x}px)`;
        }
    }
    m.frame = requestAnimationFrame(t => tickMarquee(m, t));
}

export function updateMarqueeSpeed(id, speed, direction) {
    const m = marquees.get(id);
    if (!m) return;
    m.speed = speed;
    m.direction = direction;
}

export function pauseMarquee(id) {
    const m = marquees.get(id);
    if (m) m.paused = true;
}

export function resumeMarquee(id) {
    const m = marquees.get(id);
    if (m) m.paused = false;
}

export function disposeMarquee(id) {
    const m = marquees.get(id);
    if (!m) return;
    cancelAnimationFrame(m.frame);
    m.observer.disconnect();
    m.track.querySelectorAll(':scope > [data-marquee-clone]').forEach(n => n.remove());
    m.track.style.transform = '';
    marquees.delete(id);
}

// ===== GIF export =====

let htmlToImageLoading = null;

function loadHtmlToImage() {
    if (window.htmlToImage) return Promise.resolve(window.htmlToImage);
    htmlToImageLoading ??= new Promise((resolve, reject) => {
        const script = document.createElement('script');
        script.src = HTML_TO_IMAGE;
        script.onload = () => resolve(window.htmlToImage);
        script.onerror = () => { htmlToImageLoading = null; reject(new Error('html-to-image could not be loaded')); };
        document.head.appendChild(script);
    });
    return htmlToImageLoading;
}

// Draws an <img> as its object-fit would show it (cover, contain, otherwise stretched).
function drawImage(ctx, img, width, height) {
    const fit = getComputedStyle(img).objectFit;
    const iw = img.naturalWidth, ih = img.naturalHeight;
    const scale = fit === 'cover' ? Math.max(width / iw, height / ih)
        : fit === 'contain' ? Math.min(width / iw, height / ih) : 0;
    if (!scale) ctx.drawImage(img, 0, 0, width, height);
    else ctx.drawImage(img, (width - iw * scale) / 2, (height - ih * scale) / 2, iw * scale, ih * scale);
}

// A slide that is a single <img> is drawn directly; anything else goes through html-to-image.
// A hidden overlay slide is made visible while it is captured (its children copy the inherited
// visibility, so html-to-image's style option on the root alone is not enough); it stays under
// the active slide, which has z-index 1. skipFonts:
// html-to-image resolves the library stylesheet's relative @imports against the page and
// fetches 404s; system fonts still render, web fonts fall back.
async function captureSlide(el, width, height) {
    const canvas = document.createElement('canvas');
    canvas.width = width;
    canvas.height = height;
    const ctx = canvas.getContext('2d', { willReadFrequently: true });
    ctx.fillStyle = '#ffffff';
    ctx.fillRect(0, 0, width, height);
    const img = el.children.length === 1 && el.firstElementChild.tagName === 'IMG' ? el.firstElementChild : null;
    if (img) {
        await img.decode().catch(() => { });
        if (img.naturalWidth) drawImage(ctx, img, width, height);
    } else {
        const lib = await loadHtmlToImage();
        const saved = el.getAttribute('style');
        el.style.visibility = 'visible';
        el.style.opacity = '1';
        try {
            const shot = await lib.toCanvas(el, {
                width, height, pixelRatio: 1, backgroundColor: '#ffffff', skipFonts: true,
                style: { transform: 'none', filter: 'none' }
            });
            ctx.drawImage(shot, 0, 0, width, height);
        } finally {
            if (saved === null) el.removeAttribute('style');
            else el.setAttribute('style', saved);
        }
    }
    return ctx.getImageData(0, 0, width, height).data;
}

// frames: [{ id, delayMs }]. An empty id means the frame is the target's child at the same index
// (track slides, or imported frames). overlayGeometry marks stacked overlay slides; each is
// captured at the container's size. The C# starts no download, so this does.
export async function exportGif(targetId, frames, overlayGeometry, loop) {
    const ref = refs.get(targetId);
    let url = '';
    try {
        const target = document.getElementById(targetId);
        if (!target) throw new Error('export target not found');
        const box = overlayGeometry ? target : target.parentElement;
        const width = Math.max(1, Math.round(box.clientWidth));
        const height = Math.max(1, Math.round(box.clientHeight));
        const gif = GIFEncoder();
        for (let i = 0; i < frames.length; i++) {
            const el = frames[i].id ? document.getElementById(frames[i].id) : target.children[i];
            if (!el) continue;
            const data = await captureSlide(el, width, height);
            const palette = quantize(data, 256);
            gif.writeFrame(applyPalette(data, palette), width, height,
                { palette, delay: Math.max(0, frames[i].delayMs || 0), repeat: loop ? 0 : -1 });
            await ref?.invokeMethodAsync('NotifyExportProgress', Math.round((i + 1) * 100 / frames.length));
        }
        gif.finish();
        if (exportUrls.has(targetId)) URL.revokeObjectURL(exportUrls.get(targetId));
        url = URL.createObjectURL(new Blob([gif.bytes()], { type: 'image/gif' }));
        exportUrls.set(targetId, url);
        const a = document.createElement('a');
        a.href = url;
        a.download = 'carousel.gif';
        document.body.appendChild(a);
        a.click();
        a.remove();
    } catch (err) {
        console.error('[rennedexCarousel] GIF export failed:', err);
    }
    // Called after a failure too (with an empty URL): the C# has no failure callback and keeps
    // the export button disabled until this arrives.
    await ref?.invokeMethodAsync('NotifyExportComplete', url);
}

// ===== GIF import =====

// Decodes every frame (ImageDecoder gives whole composed frames) into a PNG object URL.
async function decodeGif(data) {
    if (typeof ImageDecoder !== 'function') throw new Error('ImageDecoder is not supported by this browser');
    const decoder = new ImageDecoder({ data, type: 'image/gif' });
    try {
        await decoder.tracks.ready;
        await decoder.completed;
        const count = decoder.tracks.selectedTrack.frameCount;
        const canvas = document.createElement('canvas');
        const frames = [];
        for (let i = 0; i < count; i++) {
            const { image } = await decoder.decode({ frameIndex: i });
            canvas.width = image.displayWidth;
            canvas.height = image.displayHeight;
            canvas.getContext('2d').drawImage(image, 0, 0);
            const delayMs = Math.round((image.duration || 0) / 1000) || 100; // duration is in µs
            image.close();
            const blob = await new Promise(resolve => canvas.toBlob(resolve, 'image/png'));
            frames.push({ imageUrl: URL.createObjectURL(blob), delayMs });
        }
        return frames;
    } finally {
        decoder.close();
    }
}

async function importGif(id, dotNetRef, loadData) {
    let frames;
    try {
        frames = await decodeGif(await loadData());
        if (!frames.length) throw new Error('the GIF has no frames');
    } catch (err) {
        await dotNetRef.invokeMethodAsync('NotifyGifImportFailed', String(err?.message || err));
        return;
    }
    const previous = gifUrls.get(id) || [];
    gifUrls.set(id, frames.map(f => f.imageUrl));
    await dotNetRef.invokeMethodAsync('NotifyGifImported', JSON.stringify(frames));
    previous.forEach(u => URL.revokeObjectURL(u));
}

export function triggerGifImport(id, dotNetRef) {
    const input = document.createElement('input');
    input.type = 'file';
    input.accept = 'image/gif,.gif';
    input.style.display = 'none';
    input.addEventListener('change', () => {
        input.remove();
        const file = input.files && input.files[0];
        if (file) importGif(id, dotNetRef, () => file.arrayBuffer());
        else dotNetRef.invokeMethodAsync('NotifyGifImportFailed', 'No file chosen');
    });
    input.addEventListener('cancel', () => {
        input.remove();
        dotNetRef.invokeMethodAsync('NotifyGifImportFailed', 'No file chosen');
    });
    document.body.appendChild(input);
    input.click();
}

export function importGifFromUrl(id, dotNetRef, url) {
    return importGif(id, dotNetRef, async () => {
        const response = await fetch(url);
        if (!response.ok) throw new Error(`${url}: HTTP ${response.status}`);
        return response.arrayBuffer();
    });
}

export function revokeGifUrls(id) {
    (gifUrls.get(id) || []).forEach(u => URL.revokeObjectURL(u));
    gifUrls.delete(id);
}

// ===== Cleanup =====

// Called with the track id and with the container id.
export function dispose(id) {
    const handler = listeners.get(id);
    if (handler) document.removeEventListener('transitionend', handler);
    listeners.delete(id);
    refs.delete(id);
    if (exportUrls.has(id)) URL.revokeObjectURL(exportUrls.get(id));
    exportUrls.delete(id);
}
