// The main page: reports the folder tree's box and the device pixel ratio whenever they change,
// for the window's drop-in hit test.
export function observeFileTree(element, dotNetRef) {
    if (!(element instanceof Element)) return;
    const report = () => {
        const rect = element.getBoundingClientRect();
        dotNetRef.invokeMethodAsync('OnFileTreeRectChanged', rect.left, rect.top, rect.width, rect.height, devicePixelRatio);
    };
    new ResizeObserver(report).observe(element);
    window.addEventListener('resize', report);
    report();
}

// Keys pressed while the focus is outside the page (on the body, once a chosen menu item is gone)
// reach the page's shortcut handler too.
export function forwardWindowKeys(page) {
    document.addEventListener('keydown', e => {
        if (page instanceof Element && !page.contains(e.target)) page.dispatchEvent(new KeyboardEvent('keydown', e));
    });
}
