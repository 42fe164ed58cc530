// rennedexTerminalKeyboard.js: reports how far an on-screen keyboard covers the page (mobile), so
// RennedexTerminalClient can pad its terminal above it. Uses the VirtualKeyboard API where the
// browser has it, else the visual viewport. Calls OnKeyboardOffsetChanged(px) on the .NET side.

const subscriptions = new Map();
let nextToken = 1;

export function subscribe(dotNetRef) {
    let last = -1;
    const report = () => {
        let offset = 0;
        if (navigator.virtualKeyboard) {
            offset = navigator.virtualKeyboard.boundingRect.height;
        } else if (window.visualViewport) {
            const vv = window.visualViewport;
            offset = window.innerHeight - vv.height - vv.offsetTop;
        }
        offset = Math.max(0, Math.round(offset));
        if (offset === last) return;
        last = offset;
        dotNetRef.invokeMethodAsync('OnKeyboardOffsetChanged', offset);
    };

    const target = navigator.virtualKeyboard || window.visualViewport;
    const eventName = navigator.virtualKeyboard ? 'geometrychange' : 'resize';
    if (navigator.virtualKeyboard) navigator.virtualKeyboard.overlaysContent = true;
    if (target) target.addEventListener(eventName, report);

    const token = nextToken++;
    subscriptions.set(token, () => { if (target) target.removeEventListener(eventName, report); });
    return token;
}

export function unsubscribe(token) {
    const stop = subscriptions.get(token);
    if (stop) stop();
    subscriptions.delete(token);
}
