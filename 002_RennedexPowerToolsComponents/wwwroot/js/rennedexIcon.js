// rennedexIcon.js: loads the icon font stylesheet an icon class needs (used by RennedexIcon).
//
// checkIconLibrary(iconClass, biCssPath, faCssPath) adds one <link rel="stylesheet"> for Bootstrap
// Icons ("bi", "bi-*") or Font Awesome ("fa", "fa-*", "fas", "far", "fab") unless the font is
// already in use or the page already links that stylesheet (also under a fingerprinted name such
// as bootstrap-icons.min.abc123.css). An empty path means the library's own copy under lib/.

const libraryRoot = new URL('../', import.meta.url); // …/_content/Rennedex.PowerTools.Blazor/
const FA_CLASSES = ['fa', 'fas', 'far', 'fab'];
const libraries = {
    bi: { file: 'lib/bootstrap-icons/font/bootstrap-icons.min.css', probe: 'bi', family: 'bootstrap-icons' },
    fa: { file: 'lib/fontawesome/css/all.min.css', probe: 'fa-solid', family: 'Font Awesome' },
};

// "/x/bootstrap-icons.min.abc123.css" and "/x/bootstrap-icons.css" both give "/x/bootstrap-icons".
const stem = (href) => new URL(href, document.baseURI).pathname.replace(/(\.min)?(\.[a-z0-9]{6,})?\.css$/i, '');

function fontInUse(lib) {
    const probe = document.createElement('i');
    probe.className = lib.probe;
    probe.style.cssText = 'position:absolute;visibility:hidden';
    document.body.appendChild(probe);
    const family = getComputedStyle(probe, '::before').fontFamily;
    probe.remove();
    return family.includes(lib.family);
}

export function checkIconLibrary(iconClass, biCssPath, faCssPath) {
    const classes = String(iconClass || '').split(/\s+/);
    const key = classes.some((c) => c === 'bi' || c.startsWith('bi-')) ? 'bi'
        : classes.some((c) => FA_CLASSES.includes(c) || c.startsWith('fa-')) ? 'fa' : null;
    if (!key) return;
    const lib = libraries[key];
    const path = key === 'bi' ? biCssPath : faCssPath;
    const href = path ? new URL(path, document.baseURI).href : new URL(lib.file, libraryRoot).href;
    const linked = [...document.querySelectorAll('link[rel~="stylesheet"][href]')].some((l) => stem(l.href) === stem(href));
    if (linked || fontInUse(lib)) return;
    const link = document.createElement('link');
    link.rel = 'stylesheet';
    link.href = href;
    document.head.appendChild(link);
}
