// rennedexImageLibrary.js: browser side of RennedexImageLibrary (also used by the banner producer and the editor).
//
// attachPreviewSplitter(el): dragging the splitter sets --isa-il-preview-w (the preview panel's width) on its parent
//   and marks it .rennedex-il-preview-splitter-active meanwhile; the preview sits right of it, so dragging left widens.
// downloadImage(url, fileName); downloadAsZip([{url, fileName}], zipName) (JSZip, served locally);
// fetchImageAsBytes(url) → Uint8Array (.NET byte[]). Shared with the other modules: saveBlob(blob, fileName), loadJsZip().

const here = new URL('.', import.meta.url);

export function attachPreviewSplitter(splitter) {
    if (!splitter || splitter._rennedexSplitter) return;
    splitter._rennedexSplitter = true;
    splitter.addEventListener('pointerdown', down => {
        const host = splitter.parentElement;
        const preview = splitter.nextElementSibling;
        const startX = down.clientX;
        const startWidth = preview ? preview.getBoundingClientRect().width : 280;
        splitter.setPointerCapture(down.pointerId);
        splitter.classList.add('rennedex-il-preview-splitter-active');
        const move = e => {
            const max = host.getBoundingClientRect().width - 160;
            const width = Math.max(160, Math.min(max, startWidth + startX - e.clientX));
            host.style.setProperty('--isa-il-preview-w', `${Math.round(width)}px`);
        };
        const up = () => {
            splitter.classList.remove('rennedex-il-preview-splitter-active');
            splitter.removeEventListener('pointermove', move);
            splitter.removeEventListener('pointerup', up);
            splitter.removeEventListener('pointercancel', up);
        };
        splitter.addEventListener('pointermove', move);
        splitter.addEventListener('pointerup', up);
        splitter.addEventListener('pointercancel', up);
        down.preventDefault();
    });
}

// Saves a blob as a download; the editor, the banner producer and the landing page use it too.
export function saveBlob(blob, fileName) {
    const url = URL.createObjectURL(blob);
    const a = document.createElement('a');
    a.href = url;
    a.download = fileName || 'download';
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(() => URL.revokeObjectURL(url), 10000);
}

async function fetchBlob(url) {
    const response = await fetch(url);
    if (!response.ok) throw new Error(`${url}: ${response.status}`);
    return response.blob();
}

export async function downloadImage(url, fileName) {
    saveBlob(await fetchBlob(url), fileName);
}

let jszip;
// JSZip from npm (lib/jszip), loaded once; the banner producer uses it too.
export function loadJsZip() {
    jszip ??= new Promise((resolve, reject) => {
        const script = document.createElement('script');
        script.src = new URL('../lib/jszip/jszip.min.js', here).href;
        script.onload = () => resolve(window.JSZip);
        script.onerror = () => reject(new Error('jszip did not load'));
        document.head.appendChild(script);
    });
    return jszip;
}

export async function downloadAsZip(entries, zipName) {
    const JSZip = await loadJsZip();
    const zip = new JSZip();
    for (const { url, fileName } of entries) zip.file(fileName, await fetchBlob(url));
    saveBlob(await zip.generateAsync({ type: 'blob' }), zipName);
}

export async function fetchImageAsBytes(url) {
    return new Uint8Array(await (await fetchBlob(url)).arrayBuffer());
}
