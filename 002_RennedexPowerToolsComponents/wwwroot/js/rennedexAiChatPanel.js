// rennedexAiChatPanel.js: drag-to-resize for RennedexAiChatPanel.
//
// The panel sits on the right of the window and its handle is on its left edge, so dragging left widens it.
// startPanelResize(shellEl, dotNetRef, clientX) follows the mouse until it is released, calling OnPanelResized(width)
// on each move and OnPanelResizeEnd() at the end.

const minWidth = 280;

export function startPanelResize(shell, dotNetRef, clientX) {
    const startWidth = shell.getBoundingClientRect().width;
    let frame = 0;
    let width = startWidth;
    const move = e => {
        width = Math.round(Math.min(window.innerWidth - 40, Math.max(minWidth, startWidth + clientX - e.clientX)));
        shell.style.width = width + 'px';
        if (!frame) frame = requestAnimationFrame(() => { frame = 0; dotNetRef.invokeMethodAsync('OnPanelResized', width); });
    };
    const end = () => {
        document.removeEventListener('mousemove', move);
        document.removeEventListener('mouseup', end);
        window.removeEventListener('blur', end);
        document.body.style.userSelect = '';
        dotNetRef.invokeMethodAsync('OnPanelResized', width).then(() => dotNetRef.invokeMethodAsync('OnPanelResizeEnd'));
    };
    document.body.style.userSelect = 'none';
    document.addEventListener('mousemove', move);
    document.addEventListener('mouseup', end);
    window.addEventListener('blur', end);
}
