// The player's timeline: its size, global pointer drags, the waveform and selection on the
// canvas, and the export drag hint.
let dotNet = null;
let observer = null;
let dragHandlers = null;
const drawn = new WeakMap();

export function setDotNetHelper(ref) { dotNet = ref; }

export function clearDotNetHelper() { dotNet = null; }

export function observeTimelineRect(element) {
    unobserveTimelineRect();
    if (!(element instanceof Element)) return;
    const report = () => {
        const rect = element.getBoundingClientRect();
        dotNet?.invokeMethodAsync('OnTimelineRectChanged', rect.left, rect.width);
        const canvas = element.querySelector('canvas');
        if (canvas) {
            const width = Math.round(canvas.clientWidth * devicePixelRatio);
            if (width > 0 && canvas.width !== width) {
                canvas.width = width;
                canvas.height = Math.round(canvas.clientHeight * devicePixelRatio);
                redraw(canvas);
                dotNet?.invokeMethodAsync('OnWaveformCanvasResized', width);
            }
        }
    };
    observer = new ResizeObserver(report);
    observer.observe(element);
    window.addEventListener('resize', report);
    observer.report = report;
    report();
}

export function unobserveTimelineRect() {
    if (!observer) return;
    observer.disconnect();
    window.removeEventListener('resize', observer.report);
    observer = null;
}

export function startGlobalDrag() {
    stopGlobalDrag();
    const timeline = () => {
        const canvas = document.querySelector('canvas');
        return canvas ? canvas.getBoundingClientRect().left : 0;
    };
    dragHandlers = {
        mousemove: e => dotNet?.invokeMethodAsync('OnGlobalMouseMove', e.clientX, timeline(), e.buttons, e.clientY),
        mouseup: () => { stopGlobalDrag(); dotNet?.invokeMethodAsync('OnGlobalMouseUp'); },
    };
    for (const [name, handler] of Object.entries(dragHandlers)) window.addEventListener(name, handler);
}

export function stopGlobalDrag() {
    if (!dragHandlers) return;
    for (const [name, handler] of Object.entries(dragHandlers)) window.removeEventListener(name, handler);
    dragHandlers = null;
}

function redraw(canvas) {
    const state = drawn.get(canvas);
    const context = canvas.getContext('2d');
    context.clearRect(0, 0, canvas.width, canvas.height);
    if (!state) return;
    const { left, right, channels, selectStart, selectEnd, duration, selectionVisible } = state;
    const lanes = channels >= 2 && right?.length ? [left, right] : [left];
    const laneHeight = canvas.height / lanes.length;
    context.fillStyle = '#99ec8c';
    lanes.forEach((peaks, lane) => {
        const middle = laneHeight * lane + laneHeight / 2;
        for (let x = 0; x < canvas.width; x++) {
            const peak = Math.abs(peaks[Math.floor(x * peaks.length / canvas.width)] ?? 0);
            const half = Math.max(0.5, peak * laneHeight / 2);
            context.fillRect(x, middle - half, 1, half * 2);
        }
    });
    if (selectionVisible && duration > 0 && selectEnd > selectStart) {
        const x0 = selectStart / duration * canvas.width, x1 = selectEnd / duration * canvas.width;
        context.fillStyle = 'rgba(255, 255, 255, 0.18)';
        context.fillRect(x0, 0, x1 - x0, canvas.height);
    }
}

export function drawWaveform(canvas, left, right, channels, selectStart, selectEnd, duration, selectionVisible) {
    if (!(canvas instanceof HTMLCanvasElement)) return;
    drawn.set(canvas, { left: left ?? [], right: right ?? [], channels, selectStart, selectEnd, duration, selectionVisible });
    redraw(canvas);
}

export function updateWaveformSelection(canvas, selectStart, selectEnd, selectionVisible) {
    const state = canvas instanceof HTMLCanvasElement && drawn.get(canvas);
    if (!state) return;
    Object.assign(state, { selectStart, selectEnd, selectionVisible });
    redraw(canvas);
}

export function clearWaveform(canvas) {
    if (!(canvas instanceof HTMLCanvasElement)) return;
    drawn.delete(canvas);
    redraw(canvas);
}

export function showExportDragHint(title, text) {
    let hint = document.getElementById('export-drag-hint');
    if (!hint) {
        hint = document.createElement('div');
        hint.id = 'export-drag-hint';
        hint.style.cssText = 'position:fixed;left:50%;bottom:24px;transform:translateX(-50%);padding:10px 16px;' +
            'background:#333;color:#fff;border-radius:6px;z-index:2000;pointer-events:none;font-size:13px;';
        document.body.appendChild(hint);
    }
    hint.replaceChildren(Object.assign(document.createElement('strong'), { textContent: title }), document.createElement('br'), text);
}

export function hideExportDragHint() {
    document.getElementById('export-drag-hint')?.remove();
}
