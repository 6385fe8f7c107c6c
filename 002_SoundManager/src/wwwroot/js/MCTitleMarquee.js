// A title too long for its box scrolls through while the pointer is over it.
export function bindTitleMarquee(element) {
    if (!(element instanceof Element) || element.__marqueeBound) return;
    element.__marqueeBound = true;
    element.style.overflow = 'hidden';
    element.style.whiteSpace = 'nowrap';
    let frame = null;
    element.addEventListener('mouseenter', () => {
        const overflow = element.scrollWidth - element.clientWidth;
        if (overflow <= 0) return;
        const start = performance.now();
        const step = now => {
            element.scrollLeft = ((now - start) / 30) % (overflow + 40);
            frame = requestAnimationFrame(step);
        };
        frame = requestAnimationFrame(step);
    });
    element.addEventListener('mouseleave', () => {
        cancelAnimationFrame(frame);
        element.scrollLeft = 0;
    });
}
