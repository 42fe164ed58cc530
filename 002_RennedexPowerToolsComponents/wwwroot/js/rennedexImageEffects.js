// rennedexImageEffects.js: canvas effects for RennedexImage.
//
// applyEffects loads the original image (options.src), draws it on a canvas at its natural size and
// runs the effects in the order given: Grayscale, HueRotate, Saturate and Blur through the canvas
// 2D filter, Pixelate by filling blocks of pixelSize image pixels with the colour of each block's
// centre pixel. The result, as a PNG data URL, replaces what the element shows: the src of the img
// (mode Image), the background image of the component's div (ElementBackground) or of the page
// body (BodyBackground). The original is remembered, so applying again starts from it, not from
// the last result, and cleanupEffects puts it back.
// Exports: applyEffects(options), cleanupEffects(elementId). Nothing here calls .NET.

const applied = new Map(); // elementId -> { el, image, original, seq }

const FILTERS = {
    Grayscale: () => 'grayscale(1)',
    HueRotate: o => `hue-rotate(${o.hueRotate}deg)`,
    Saturate: o => `saturate(${o.saturation})`,
    Blur: o => `blur(${o.blurStrength}px)`
};

function read(entry) {
    return entry.image ? entry.el.getAttribute('src') : entry.el.style.backgroundImage;
}

function write(entry, value) {
    if (entry.image) entry.el.setAttribute('src', value);
    else entry.el.style.backgroundImage = value;
}

function canvasOf(width, height) {
    const canvas = document.createElement('canvas');
    canvas.width = width;
    canvas.height = height;
    return canvas;
}

function filtered(source, filter) {
    const out = canvasOf(source.width, source.height);
    const ctx = out.getContext('2d');
    ctx.filter = filter;
    ctx.drawImage(source, 0, 0);
    return out;
}

function pixelate(source, size) {
    const { width: w, height: h } = source;
    const data = source.getContext('2d').getImageData(0, 0, w, h).data;
    const out = canvasOf(w, h);
    const ctx = out.getContext('2d');
    const half = Math.floor(size / 2);
    for (let y = 0; y < h; y += size) {
        for (let x = 0; x < w; x += size) {
            // Centre pixel of the block, kept inside the image for the partial blocks at the edges.
            const i = (Math.min(y + half, h - 1) * w + Math.min(x + half, w - 1)) * 4;
            ctx.fillStyle = `rgba(${data[i]}, ${data[i + 1]}, ${data[i + 2]}, ${data[i + 3] / 255})`;
            ctx.fillRect(x, y, size, size);
        }
    }
    return out;
}

async function load(src) {
    const image = new Image();
    // Same CORS mode as the component's img, so the canvas stays readable.
    image.crossOrigin = 'anonymous';
    image.src = src;
    await image.decode();
    return image;
}

export async function applyEffects(options) {
    let entry = applied.get(options.elementId);
    if (!entry) {
        const el = options.mode === 'BodyBackground'
            ? document.body
            : document.getElementById(options.elementId);
        if (!el) return;
        entry = { el, image: options.mode === 'Image', seq: 0 };
        entry.original = read(entry);
        applied.set(options.elementId, entry);
    }
    const seq = ++entry.seq;
    const image = await load(options.src);
    // A later applyEffects or a cleanupEffects came in while the image loaded.
    if (seq !== entry.seq || applied.get(options.elementId) !== entry) return;

    let canvas = canvasOf(image.naturalWidth, image.naturalHeight);
    canvas.getContext('2d').drawImage(image, 0, 0);
    for (const name of options.effects || []) {
        if (name === 'Pixelate') canvas = pixelate(canvas, options.pixelSize);
        else if (FILTERS[name]) canvas = filtered(canvas, FILTERS[name](options));
    }
    const url = canvas.toDataURL('image/png');
    write(entry, entry.image ? url : `url("${url}")`);
}

export function cleanupEffects(elementId) {
    const entry = applied.get(elementId);
    if (!entry) return;
    applied.delete(elementId);
    write(entry, entry.original);
}
