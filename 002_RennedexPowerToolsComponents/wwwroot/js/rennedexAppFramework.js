// rennedexAppFramework.js: browser side of RennedexAppFramework.
//
// init(rootEl, dotNetRef) reports the window's size on every resize (OnViewportResize(width, height), at most once a
// frame) and asks to close the drawer on Escape (OnRequestCloseDrawer()); dispose(rootEl) removes both listeners.

const shells = new Map();

export function init(root, dotNetRef) {
    dispose(root);
    let frame = 0;
    const resize = () => {
        if (frame) return;
        frame = requestAnimationFrame(() => {
            frame = 0;
            dotNetRef.invokeMethodAsync('OnViewportResize', window.innerWidth, window.innerHeight);
        });
    };
    const keydown = e => { if (e.key === 'Escape') dotNetRef.invokeMethodAsync('OnRequestCloseDrawer'); };
    window.addEventListener('resize', resize);
    document.addEventListener('keydown', keydown);
    shells.set(root, { resize, keydown });
}

export function dispose(root) {
    const shell = shells.get(root);
    if (!shell) return;
    window.removeEventListener('resize', shell.resize);
    document.removeEventListener('keydown', shell.keydown);
    shells.delete(root);
}
