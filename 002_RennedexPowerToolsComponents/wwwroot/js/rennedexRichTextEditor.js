// rennedexRichTextEditor.js: the Quill 2 editor behind RennedexRichTextEditor.
//
// The component renders its own toolbar, dialogs and hidden file input; this module creates Quill
// in the component's `div#<editorId>` and carries out the toolbar's actions. Every call is keyed by
// that id. Quill (UMD, window.Quill), mammoth (UMD, window.mammoth) and docx (ES module) are served
// from ../lib/ and loaded on first use.
// Calls into .NET: OnJsContentChanged(html) on every text change, OnJsSelectionChanged(formatsJson)
// when the selection or its formats change.
// Exports: loadQuill, init, applyFormat, toggleFormat, setReadOnly, dispose, undo, redo, focus,
// setContent, insertText, insertImage, insertVideo, insertLink, getHtml, getFullHtmlPage,
// downloadBlob, clickFileInput, exportDocxClient, importDocx.

const LIB = new URL('../lib/', import.meta.url);
// Font values the toolbar sends (the component's _fontFamilyMap); kept as inline font-family.
const FONTS = ['serif', 'sans-serif', 'monospace', 'Georgia', 'Palatino Linotype', 'Times New Roman',
    'Arial', 'Helvetica', 'Verdana', 'Courier New', 'Lucida Console'];
const PAGE_CSS = 'body { max-width: 800px; margin: 2em auto; padding: 0 1em; font-family: system-ui, sans-serif;'
    + ' line-height: 1.6; color: #222; }\nimg, iframe { max-width: 100%; }\n'
    + 'blockquote { border-left: 4px solid #ccc; margin: 1em 0; padding: .5em 1em; color: #555; }\n'
    + 'pre { background: #f4f4f4; padding: 1em; overflow-x: auto; }\n'
    + 'table { border-collapse: collapse; }\ntd, th { border: 1px solid #ccc; padding: 4px 8px; }\n'
    + '.ql-size-small { font-size: .75em; }\n.ql-size-large { font-size: 1.5em; }\n.ql-size-huge { font-size: 2.5em; }\n'
    + Array.from({ length: 8 }, (_, i) => `.ql-indent-${i + 1} { padding-left: ${3 * (i + 1)}em; }`).join('\n');

const editors = new Map();
const loads = new Map();
let registered = false;

function loadOnce(path, create) {
    const url = new URL(path, LIB).href;
    if (!loads.has(url)) {
        loads.set(url, new Promise((resolve, reject) => {
            const el = create(url);
            el.onload = resolve;
            el.onerror = () => { loads.delete(url); reject(new Error('Could not load ' + url)); };
            document.head.appendChild(el);
        }));
    }
    return loads.get(url);
}

function script(path) {
    return loadOnce(path, url => Object.assign(document.createElement('script'), { src: url }));
}

function stylesheet(path) {
    return loadOnce(path, url => Object.assign(document.createElement('link'), { rel: 'stylesheet', href: url }));
}

export async function loadQuill(theme) {
    await Promise.all([script('quill/quill.js'), stylesheet(theme === 'bubble' ? 'quill/quill.bubble.css' : 'quill/quill.snow.css')]);
    if (registered) return;
    registered = true;
    // Inline styles instead of Quill's ql-font/ql-align classes, so fonts and alignment survive
    // outside the editor (exported HTML).
    const font = window.Quill.import('attributors/style/font');
    font.whitelist = FONTS;
    window.Quill.register(font, true);
    window.Quill.register(window.Quill.import('attributors/style/align'), true);
    // getSemanticHTML writes a video as a plain link; keep the iframe so it survives setContent.
    window.Quill.import('formats/video').prototype.html = function () { return this.domNode.outerHTML; };
}

export function init(id, dotNetRef, options) {
    const el = document.getElementById(id);
    if (!el || editors.has(id) || !window.Quill) return;
    const opts = options || {};
    const bubble = opts.theme === 'bubble';
    // Snow: the component draws the toolbar. Bubble (InPlace): Quill's own floating toolbar.
    const modules = { table: true };
    if (!bubble) modules.toolbar = false;
    const quill = new window.Quill(el, {
        theme: bubble ? 'bubble' : 'snow',
        modules,
        placeholder: opts.placeholder || '',
        readOnly: !!opts.readOnly
    });
    quill.setContents(quill.clipboard.convert({ html: opts.content || '' }), 'silent');
    quill.history.clear();
    const ed = { quill, ref: dotNetRef, formats: '' };
    editors.set(id, ed);
    quill.on('text-change', () => invoke(ed, 'OnJsContentChanged', html(quill)));
    quill.on('editor-change', (name, range) => {
        // A blur (null range) keeps the toolbar as it was.
        if (name !== 'selection-change' || range) report(ed);
    });
}

function invoke(ed, method, arg) {
    ed.ref.invokeMethodAsync(method, arg).catch(() => { });
}

// Sends the formats at the selection, only when they changed. The component reads code-block as
// a bool and a checklist as list "check" (Quill 2: a language name; "checked"/"unchecked").
function report(ed) {
    const range = ed.quill.getSelection();
    if (!range) return;
    const formats = ed.quill.getFormat(range);
    if (formats['code-block']) formats['code-block'] = true;
    if (formats.list === 'checked' || formats.list === 'unchecked') formats.list = 'check';
    const json = JSON.stringify(formats);
    if (json === ed.formats) return;
    ed.formats = json;
    invoke(ed, 'OnJsSelectionChanged', json);
}

// Semantic HTML has real <ul>/<ol> lists, but Quill 2.0.3 writes every space as &nbsp;: keep
// only those needed to hold a run of spaces open.
function html(quill) {
    if (quill.getLength() <= 1) return '';
    return quill.getSemanticHTML().replace(/&nbsp;(?!&nbsp;)/g, ' ');
}

function quillOf(id) {
    const ed = editors.get(id);
    return ed ? ed.quill : null;
}

// indent takes '+1' / '-1'; false (or '') removes the format; list "check" is a new, unchecked
// checklist item.
export function applyFormat(id, format, value) {
    const ed = editors.get(id);
    if (!ed) return;
    ed.quill.format(format, format === 'list' && value === 'check' ? 'unchecked' : value || false, 'user');
    report(ed);
}

export function toggleFormat(id, format) {
    const ed = editors.get(id);
    if (!ed) return;
    ed.quill.format(format, !ed.quill.getFormat()[format], 'user');
    report(ed);
}

export function setReadOnly(id, readOnly) {
    const quill = quillOf(id);
    if (quill) quill.enable(!readOnly);
}

export function dispose(id) {
    const quill = quillOf(id);
    if (!quill) return;
    quill.off('text-change');
    quill.off('editor-change');
    editors.delete(id);
}

export function undo(id) {
    const quill = quillOf(id);
    if (quill) quill.history.undo();
}

export function redo(id) {
    const quill = quillOf(id);
    if (quill) quill.history.redo();
}

export function focus(id) {
    const quill = quillOf(id);
    if (quill) quill.focus();
}

// Replaces the document (import, language switch, SetContentAsync); the undo history starts
// again so an undo cannot bring back another language's text.
export function setContent(id, htmlText) {
    const quill = quillOf(id);
    if (!quill) return;
    quill.setContents(quill.clipboard.convert({ html: htmlText || '' }), 'api');
    quill.history.clear();
}

// At the cursor, replacing the selection (the AI assistant's reply comes this way).
export function insertText(id, text) {
    const quill = quillOf(id);
    if (!quill || !text) return;
    const range = quill.getSelection(true);
    quill.deleteText(range.index, range.length, 'user');
    quill.insertText(range.index, text, 'user');
    quill.setSelection(range.index + text.length, 0, 'user');
}

export function insertImage(id, url) {
    const quill = quillOf(id);
    if (!quill || !url) return;
    const range = quill.getSelection(true);
    quill.insertEmbed(range.index, 'image', url, 'user');
    quill.setSelection(range.index + 1, 0, 'user');
}

// YouTube and Vimeo page links become their embed URLs, as Quill's own video tooltip does.
export function insertVideo(id, url) {
    const quill = quillOf(id);
    if (!quill || !url) return;
    const yt = url.match(/^(?:https?:\/\/)?(?:(?:www|m)\.)?youtube\.com\/watch.*v=([\w-]+)/)
        || url.match(/^(?:https?:\/\/)?youtu\.be\/([\w-]+)/);
    const vimeo = url.match(/^(?:https?:\/\/)?(?:www\.)?vimeo\.com\/(\d+)/);
    const src = yt ? `https://www.youtube.com/embed/${yt[1]}` : vimeo ? `https://player.vimeo.com/video/${vimeo[1]}` : url;
    const range = quill.getSelection(true);
    quill.insertEmbed(range.index, 'video', src, 'user');
    quill.setSelection(range.index + 1, 0, 'user');
}

// With text (or no selection) the linked text is inserted at the cursor; otherwise the selected
// text becomes the link.
export function insertLink(id, url, text) {
    const quill = quillOf(id);
    if (!quill || !url) return;
    const range = quill.getSelection(true);
    if (range.length && !text) {
        quill.formatText(range.index, range.length, 'link', url, 'user');
        return;
    }
    const label = text || url;
    quill.deleteText(range.index, range.length, 'user');
    quill.insertText(range.index, label, { link: url }, 'user');
    quill.setSelection(range.index + label.length, 0, 'user');
}

export function getHtml(id) {
    const quill = quillOf(id);
    return quill ? html(quill) : '';
}

// A complete HTML document; css (if given) replaces the built-in page style.
export function getFullHtmlPage(id, title, css) {
    const esc = s => String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
    return '<!DOCTYPE html>\n<html>\n<head>\n<meta charset="utf-8">\n'
        + '<meta name="viewport" content="width=device-width, initial-scale=1">\n'
        + `<title>${esc(title || 'Document')}</title>\n<style>\n${css || PAGE_CSS}\n</style>\n</head>\n`
        + `<body>\n${getHtml(id)}\n</body>\n</html>\n`;
}

function fromBase64(base64) {
    return Uint8Array.from(atob(base64), c => c.charCodeAt(0));
}

// bytes: a Uint8Array (.NET byte[]), or base64 text.
export function downloadBlob(bytes, name, mime) {
    const data = typeof bytes === 'string' ? fromBase64(bytes) : bytes;
    const url = URL.createObjectURL(new Blob([data], { type: mime || 'application/octet-stream' }));
    const a = Object.assign(document.createElement('a'), { href: url, download: name || 'download' });
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(() => URL.revokeObjectURL(url), 10000);
}

// The component's hidden InputFile has no id: it is the file input inside the same .rennedex-rte.
export function clickFileInput(id) {
    const el = document.getElementById(id);
    const input = el && el.closest('.rennedex-rte')?.querySelector('input[type=file]');
    if (!input) return;
    input.value = '';
    input.click();
}

export async function importDocx(id, base64) {
    await script('mammoth/mammoth.browser.min.js');
    // mammoth writes images as data: URLs by default; Quote and Code are the export's styles.
    const result = await window.mammoth.convertToHtml({ arrayBuffer: fromBase64(base64).buffer }, {
        styleMap: ["p[style-name='Quote'] => blockquote:fresh", "p[style-name='Code'] => pre:separator('\\n')"]
    });
    setContent(id, result.value);
}

// ---- DOCX export ------------------------------------------------------------------------------
// Walks Quill's own document model (the delta, one line at a time with its block formats), which
// holds the same structure as the HTML: headers, lists with indent levels, blockquote, code block,
// alignment, table cells (grouped into rows by their row id), inline runs, links and images.

const GENERIC_FONTS = { serif: 'Times New Roman', 'sans-serif': 'Arial', monospace: 'Courier New' };
const SIZES = { small: 18, large: 36, huge: 60 };   // half-points

export async function exportDocxClient(id, title) {
    const quill = quillOf(id);
    const docx = await import(new URL('docx/index.mjs', LIB).href);
    const delta = quill ? quill.getContents() : null;
    const images = await loadImages(delta ? delta.ops : []);
    const blocks = [];
    let table = null;
    let listType = null;
    let instance = 0;
    if (delta) delta.eachLine((line, attrs) => {
        const runs = line.ops.map(op => run(docx, op, images)).filter(Boolean);
        if (attrs.table) {
            if (!table) blocks.push(table = { rows: [], row: null });
            if (attrs.table !== table.row) table.rows.push([]);
            table.row = attrs.table;
            table.rows[table.rows.length - 1].push(new docx.TableCell({ children: [paragraph(docx, runs, attrs, 0)] }));
            return;
        }
        table = null;
        // A list restarts its numbering after a non-list line or when its top-level type changes.
        if (!attrs.list) listType = null;
        else if (!listType || (!attrs.indent && attrs.list !== listType)) {
            instance++;
            listType = attrs.list;
        }
        blocks.push(paragraph(docx, runs, attrs, instance));
    });
    const children = blocks.map(b => !b.rows ? b : new docx.Table({
        width: { size: 100, type: docx.WidthType.PERCENTAGE },
        rows: b.rows.map(cells => new docx.TableRow({ children: cells }))
    }));
    const doc = new docx.Document({
        title: title || 'Document',
        // Word's own names: importDocx maps them back to blockquote and code block.
        styles: {
            paragraphStyles: [
                {
                    id: 'Quote', name: 'Quote', basedOn: 'Normal', run: { color: '555555' },
                    paragraph: { indent: { left: 567 }, border: { left: { style: docx.BorderStyle.SINGLE, size: 18, color: 'BBBBBB', space: 8 } } }
                },
                {
                    id: 'Code', name: 'Code', basedOn: 'Normal', run: { font: 'Courier New' },
                    paragraph: { spacing: { after: 0 }, shading: { type: docx.ShadingType.CLEAR, fill: 'F2F2F2', color: 'auto' } }
                }
            ]
        },
        numbering: {
            config: [
                { reference: 'bullet', levels: levels(docx, () => docx.LevelFormat.BULLET, i => ['\u2022', '\u25E6', '\u25AA'][i % 3]) },
                { reference: 'ordered', levels: levels(docx, i => [docx.LevelFormat.DECIMAL, docx.LevelFormat.LOWER_LETTER, docx.LevelFormat.LOWER_ROMAN][i % 3], i => `%${i + 1}.`) }
            ]
        },
        sections: [{ children: children.length ? children : [new docx.Paragraph('')] }]
    });
    return new Uint8Array(await docx.Packer.toArrayBuffer(doc));
}

function levels(docx, format, text) {
    return Array.from({ length: 9 }, (_, i) => ({
        level: i, format: format(i), text: text(i), alignment: docx.AlignmentType.LEFT,
        style: { paragraph: { indent: { left: 720 * (i + 1), hanging: 360 } } }
    }));
}

function paragraph(docx, children, a, instance) {
    const p = { children };
    if (a.header) p.heading = docx.HeadingLevel['HEADING_' + a.header];
    if (a.align) p.alignment = { center: docx.AlignmentType.CENTER, right: docx.AlignmentType.RIGHT, justify: docx.AlignmentType.JUSTIFIED }[a.align];
    if (a.list) {
        p.numbering = { reference: a.list === 'ordered' ? 'ordered' : 'bullet', level: Math.min(a.indent || 0, 8), instance };
        if (a.list === 'checked' || a.list === 'unchecked') children.unshift(new docx.TextRun(a.list === 'checked' ? '\u2611 ' : '\u2610 '));
    } else if (a.indent) {
        p.indent = { left: 720 * a.indent };
    }
    if (a.blockquote) p.style = 'Quote';
    if (a['code-block']) p.style = 'Code';
    return new docx.Paragraph(p);
}

function run(docx, op, images) {
    const a = op.attributes || {};
    if (typeof op.insert !== 'string') {
        if (op.insert.image) return images.get(op.insert.image) ? new docx.ImageRun(images.get(op.insert.image)) : null;
        if (op.insert.video) return link(docx, op.insert.video, new docx.TextRun({ text: op.insert.video, style: 'Hyperlink' }));
        return null;
    }
    const r = new docx.TextRun({
        text: op.insert,
        bold: a.bold,
        italics: a.italic,
        underline: a.underline ? {} : undefined,
        strike: a.strike,
        subScript: a.script === 'sub',
        superScript: a.script === 'super',
        color: hex(a.color),
        shading: hex(a.background) ? { type: docx.ShadingType.CLEAR, fill: hex(a.background), color: 'auto' } : undefined,
        font: a.code ? 'Courier New' : GENERIC_FONTS[a.font] || a.font,
        size: SIZES[a.size],
        style: a.link ? 'Hyperlink' : undefined
    });
    return a.link ? link(docx, a.link, r) : r;
}

function link(docx, url, textRun) {
    return new docx.ExternalHyperlink({ link: url, children: [textRun] });
}

// '#rgb' / '#rrggbb' to 'RRGGBB'; anything else (named colours) is left out.
function hex(color) {
    const m = /^#([0-9a-f]{3}|[0-9a-f]{6})$/i.exec(color || '');
    if (!m) return undefined;
    return (m[1].length === 3 ? m[1].replace(/./g, c => c + c) : m[1]).toUpperCase();
}

// Fetches every image once (data: URLs too); an image that cannot be read is left out.
async function loadImages(ops) {
    const images = new Map();
    for (const op of ops) {
        const src = op.insert && op.insert.image;
        if (src && !images.has(src)) images.set(src, await imageOptions(src).catch(() => null));
    }
    return images;
}

async function imageOptions(src) {
    const blob = await (await fetch(src)).blob();
    const type = { 'image/png': 'png', 'image/jpeg': 'jpg', 'image/gif': 'gif', 'image/bmp': 'bmp' }[blob.type];
    if (!type) return null;
    const bitmap = await createImageBitmap(blob);
    // At most 600 px wide (about 16 cm), keeping the aspect ratio.
    const scale = Math.min(1, 600 / bitmap.width);
    const size = { width: Math.round(bitmap.width * scale), height: Math.round(bitmap.height * scale) };
    bitmap.close();
    return { type, data: new Uint8Array(await blob.arrayBuffer()), transformation: size };
}
