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
